/*
 * Names the change log schemas as shared instances. They are records, so a new schema with the
 * type name "Tags" equals Tag.
 */
namespace Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Schema;

public record ChangeLogSchemaType(string Name);

public record ChangeLogSchema(ChangeLogSchemaType Type);

public static class ChangeLogSchemas
{
    public static readonly ChangeLogSchema Application = new(new("Applications"));
    public static readonly ChangeLogSchema Document = new(new("Documents"));
    public static readonly ChangeLogSchema ComputerUsage = new(new("ComputerUsage"));
    public static readonly ChangeLogSchema Tag = new(new("Tags"));
}
