/*
 * Tests PlacePopup with a 260×148 popup on a 1920-wide work area, for a taskbar at the bottom and
 * at the top.
 */
namespace CodexUsageViewer.Tests;

public sealed class UsagePopupFormTests
{
    private static readonly Size Popup = new(260, 148);
    private static readonly Rectangle WorkArea = new(0, 0, 1920, 1040);

    [Fact]
    public void PopupSitsAboveABottomTaskbarIcon()
    {
        var anchor = new Rectangle(1800, 1050, 24, 24);
        // The popup's right edge meets the icon's right edge: x = 1824 − 260 = 1564. Its bottom
        // sits on the work area's bottom: y = 1040 − 148 = 892.
        Assert.Equal(new Point(anchor.Right - Popup.Width, WorkArea.Bottom - Popup.Height), UsagePopupForm.PlacePopup(Popup, anchor, WorkArea));
    }

    [Fact]
    public void PopupSitsBelowATopTaskbarIcon()
    {
        var anchor = new Rectangle(1800, 0, 24, 30);
        // The popup's top starts at the icon's bottom edge, y = 30.
        Assert.Equal(new Point(anchor.Right - Popup.Width, anchor.Bottom), UsagePopupForm.PlacePopup(Popup, anchor, new Rectangle(0, 30, 1920, 1050)));
    }
}
