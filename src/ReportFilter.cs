/*
 * Immutable value record holding an active flag, optional date, limit and label.
 */
using System;
using System.Text.Json.Serialization;

record ReportFilter(bool IsActive, DateOnly? Date, int? Limit, string? Label);
