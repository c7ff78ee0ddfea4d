namespace Launcher;

/// <summary>
/// One news entry as shown in the window, title over description.
/// </summary>
public record NewsItem(string Title, string Description);
