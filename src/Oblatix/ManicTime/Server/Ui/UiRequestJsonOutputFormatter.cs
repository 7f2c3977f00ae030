using Oblatix.ManicTime.Shared.Ui;
using Microsoft.AspNetCore.Mvc.Formatters;

namespace Oblatix.ManicTime.Server.Ui
{
    /// <summary>
    /// Uses <see cref="System.Text.Json"/> to format JSON responses according to <see cref="UiRequestJsonOptions.Default"/>.
    /// </summary>
    /// <remarks>
    /// ASP.NET Core uses global singleton instances of output formatters which means that there can be one instance of this output formatter. If no members are mutated this
    /// is not a problem (as is true for all <see cref="IOutputFormatter"/> implementations in ASP.NET Core that use <see cref="System.Text.Json"/>). If new members are added
    /// to this class make sure that all of them are thread-safe!
    /// </remarks>
    public static class UiRequestJsonOutputFormatter
    {
        /// <summary>
        /// Created once and shared by all requests. Reusing one options instance lets
        /// System.Text.Json cache serialization metadata across them.
        /// </summary>
        public static readonly SystemTextJsonOutputFormatter Default = new(UiRequestJsonOptions.Default);
    }
}
