using System;
using System.IO;
using System.Text;

namespace Phd
{
    /// <summary>
    /// The text screen sent when no desktop is available or time is paused: the message lines,
    /// centred on an 80 x 25 screen, in the text attribute, and the rest in the background
    /// attribute. On the wire: columns and rows as two 16-bit words, the 2000 characters, then the
    /// 2000 attributes.
    /// </summary>
    public class RCDOSModeData
    {
        public const int Columns = 80;
        public const int Rows = 25;

        /// <summary>
        /// The wire protocol number of a text screen.
        /// </summary>
        public int ActualProtocol { get { return 1; } }

        public void InitializeDOSMessageBuffer(string message, byte textAttributes, byte backgroundAttributes)
        {
            Array.Fill(characters_, (byte)' ');
            Array.Fill(attributes_, backgroundAttributes);

            string[] lines = (message ?? "").Split('\n');
            int top = Math.Max(0, (Rows - lines.Length) / 2);
            for (int row = 0; row < lines.Length && top + row < Rows; ++row)
            {
                byte[] text = Encoding.ASCII.GetBytes(lines[row].Length > Columns ? lines[row].Substring(0, Columns) : lines[row]);
                int start = (top + row) * Columns + (Columns - text.Length) / 2;
                Array.Copy(text, 0, characters_, start, text.Length);
                Array.Fill(attributes_, textAttributes, start, text.Length);
            }
        }

        public void WriteDOSMessageBuffer(BinaryWriter writer)
        {
            byte[] buffer = new byte[4 + characters_.Length + attributes_.Length];
            buffer[1] = Columns;
            buffer[3] = Rows;
            characters_.CopyTo(buffer, 4);
            attributes_.CopyTo(buffer, 4 + characters_.Length);
            writer.Write(buffer);
        }

        private readonly byte[] characters_ = new byte[Columns * Rows];
        private readonly byte[] attributes_ = new byte[Columns * Rows];
    }
}
