using System.Text.Json.Serialization;
using DranoRen.App.Services;

namespace DranoRen.App.Models;

/// <summary>
/// The default shelf keeps an empty name, so it shows in the current language.
/// </summary>
public sealed record ShelfDefinition(string Id, string Name)
{
    [JsonIgnore]
    public string DisplayName => string.IsNullOrEmpty(Name) ? LocalizationService.T("默认收纳架") : Name;
}
