/*
 * Tests the PIN prompt by starting EnterPin, typing into its only TextBox and pressing OK. Click
 * finds a button by its caption, and ChildTests uses it as well.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Dalvino.Valvidex.Local.Core.Avalonia;
using Xunit;

namespace Security.Tests
{
    public class CoreTests
    {
        [AvaloniaTheory]
        [InlineData("1234")]
        [InlineData("")]
        public void PinPrompt_ReturnsTheTypedPinOnOk(string typed)
        {
            var window = new PinPromptWindow("Enter the PIN");
            var pin = window.EnterPin();

            window.GetLogicalDescendants().OfType<TextBox>().Single().Text = typed;
            Click(window, "OK");

            // The task is checked at once, with no pumping, so the click alone must complete it.
            Assert.True(pin.IsCompleted);
            Assert.Equal(typed, pin.Result);
        }

        internal static void Click(Window window, string button)
        {
            // Single throws unless exactly one button has that caption, and raising ClickEvent
            // runs its handlers without any real input.
            window.GetLogicalDescendants().OfType<Button>().Single(b => (string)b.Content == button)
                .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        }
    }
}
