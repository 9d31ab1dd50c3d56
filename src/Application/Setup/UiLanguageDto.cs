namespace TelvoBex.Application.Setup
{
    /// <summary>UI language preference.</summary>
    public sealed record UiLanguageDto(string Language);

    /// <summary>Update UI language preference.</summary>
    public sealed record UpsertUiLanguageRequest(string Language);
}
