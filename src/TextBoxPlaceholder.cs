namespace Egw3cxApp;

/// <summary>
/// TextBox.PlaceholderText, assente in net48: il suggerimento compare come tooltip della casella.
/// </summary>
internal static class TextBoxPlaceholder
{
    private static readonly ToolTip _hints = new() { ShowAlways = true };

    extension(TextBox box)
    {
        public string PlaceholderText
        {
            get => _hints.GetToolTip(box);
            set => _hints.SetToolTip(box, value);
        }
    }
}
