using System;

namespace CovertAction.Platform
{
    /// <summary>
    /// An 80x25 character/attribute buffer, the contents of 0B800h.
    /// </summary>
    public sealed class TextScreen
    {
        public const int Columns = 80;
        public const int Rows = 25;
        public const byte DefaultAttribute = 0x07;

        /// <summary>
        /// Cell index is row * 80 + column, so row 24, column 79 is 1999.
        /// </summary>
        public byte[] Characters { get; } = new byte[Columns * Rows];
        public byte[] Attributes { get; } = new byte[Columns * Rows];

        public bool CursorVisible { get; set; } = true;

        public TextScreen()
        {
            // Starts as blanks with attribute 0x07 and the cursor at the top left.
            Clear();
        }

        /// <summary>
        /// The text cursor's position, row 0 at the top and column 0 on the left,
        /// the way the DOS cursor is laid out.
        /// </summary>
        public int CursorRow { get; set; }

        /// <summary>
        /// The text cursor's column; see <see cref="CursorRow"/>.
        /// </summary>
        public int CursorColumn { get; set; }

        public void Clear()
        {
            // CursorVisible is left as it was.
            Array.Fill(Characters, (byte)' ');
            Array.Fill(Attributes, DefaultAttribute);
            CursorRow = 0;
            CursorColumn = 0;
        }

        /// <summary>
        /// No bounds check. A column past 79 lands on the next row, and a cell past 1999 throws.
        /// </summary>
        public void Put(int row, int column, byte character, byte attribute)
        {
            Characters[row * Columns + column] = character;
            Attributes[row * Columns + column] = attribute;
        }

        public void CopyTo(TextScreen other)
        {
            // Both screens have equal-sized arrays, so the copy always fits and overwrites other's
            // contents in place.
            Characters.CopyTo(other.Characters, 0);
            Attributes.CopyTo(other.Attributes, 0);
            other.CursorRow = CursorRow;
            other.CursorColumn = CursorColumn;
            other.CursorVisible = CursorVisible;
        }
    }
}
