/*
 * A plain content card: a panel in the theme's card colour with rounded corners. Pages place
 * their own labels and buttons on it.
 */
namespace CloudDesktop.Client;

/// <summary>Rounded panel in the card colour that groups one block of a page.</summary>
sealed class Card : Panel
{
    internal Card()
    {
        BackColor = Ui.Card;
        // Round keeps the clip in step with later size changes, such as the Size set by an
        // object initializer.
        Ui.Round(this, 12);
    }
}
