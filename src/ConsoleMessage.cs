/*
 * Holds one console line: the text and type given at construction, plus the local time it was
 * created, with a display brush chosen from the type.
 */
using System;
using System.Windows.Media;

namespace ESOTradeDesktop
{
    public class ConsoleMessage
    {
        public string Text { get; private set; }
        public MessageType MessageType { get; private set; }
        public string Time { get; private set; }

        public ConsoleMessage(string text, MessageType type)
        {
            Text = text;
            MessageType = type;
            // Captured once here as a short local time string, so it shows when the message was
            // made, not when it is displayed.
            Time = DateTime.Now.ToShortTimeString();
        }

        /// <summary>
        /// Normal and any other unlisted type fall through to the default light colour.
        /// </summary>
        public SolidColorBrush Color {
            get {
                switch (MessageType) {
                    case MessageType.Success:
                        return Brushes.ForestGreen;
                    case MessageType.Warning:
                        return Brushes.Orange;
                    case MessageType.Error:
                        return Brushes.Red;
                    default:
                        return Brushes.WhiteSmoke;
                }
            }
        }
    }
}
