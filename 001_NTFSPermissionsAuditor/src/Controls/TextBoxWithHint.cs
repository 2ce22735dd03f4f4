/*
 * Paints the Hint text in grey as the TextBox background while the box is empty and removes it
 * once text is typed. UpdateHint runs again on load, on every text change and whenever Hint itself
 * changes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace NTFSPermissionsAuditor.Controls
{
    /// <summary>
    /// TextBox that shows Hint in grey while its Text is empty.
    /// </summary>
    public class TextBoxWithHint : TextBox
    {
        /// <summary>
        /// The change callback reruns UpdateHint, so a Hint that is set or bound after the text
        /// still updates the display.
        /// </summary>
        public static readonly DependencyProperty HintProperty = DependencyProperty.Register(
            nameof(Hint), typeof(string), typeof(TextBoxWithHint),
            new PropertyMetadata(string.Empty, (d, e) => ((TextBoxWithHint)d).UpdateHint()));

        public string Hint
        {
            get => (string)GetValue(HintProperty);
            set => SetValue(HintProperty, value);
        }

        public TextBoxWithHint()
        {
            Loaded += (s, e) => UpdateHint();
        }

        protected override void OnTextChanged(TextChangedEventArgs e)
        {
            base.OnTextChanged(e);
            UpdateHint();
        }

        private void UpdateHint()
        {
            if (string.IsNullOrEmpty(Text) && !string.IsNullOrEmpty(Hint))
            {
                // The hint is drawn by a VisualBrush over a TextBlock, so it sits behind the caret
                // and never becomes part of Text.
                Background = new VisualBrush(new TextBlock
                {
                    Text = Hint,
                    Foreground = Brushes.Gray,
                    Margin = new Thickness(3, 0, 0, 0)
                })
                {
                    Stretch = Stretch.None,
                    AlignmentX = AlignmentX.Left,
                    AlignmentY = AlignmentY.Center
                };
            }
            else
            {
                // ClearValue drops the local brush, which lets any styled or default background
                // show again.
                ClearValue(BackgroundProperty);
            }
        }
    }
}
