/*
 * Holds the drawing colours, pens and brushes as process-wide static state and switches between
 * four preset schemes. The static constructor applies scheme 1 before any property is read. Each
 * SetColorScheme call overwrites the colours and then rebuilds the pens and brushes from them, so
 * the derived objects match the scheme just chosen. NextColorScheme steps on from the stored
 * scheme number.
 */
using System.Drawing;

namespace AppNs.Model
{
    public static class DocSettings
    {
        public static Color BackColor { get; set; }
        public static Color ForeColor { get; set; }
        public static Color ForeMarkColor { get; set; }
        public static Pen ForePen { get; set; }
        public static Pen ForeThinPen { get; set; }

        public static Color Level1BackColor { get; set; }
        public static Color Level1ForeColor { get; set; }
        public static Color Level2BackColor { get; set; }
        public static Color Level2ForeColor { get; set; }

        public static Brush Level1ForeBrush { get; set; }
        public static Brush Level2ForeBrush { get; set; }
        public static Brush Level2BackBrush { get; set; }

        static DocSettings()
        {
            SetColorScheme(1);
        }

        /// <summary>
        /// Number of the scheme last applied; it stays between 1 and 4 because unmatched ids are
        /// rewritten to 1 before being stored.
        /// </summary>
        static int _colorScheme;

        public static void SetColorScheme(int id)
        {
            switch (id)
            {
                // Scheme 1 has no case label of its own, so it and any number outside 2 to 4 land
                // here, and id is reset to 1.
                default://Черный 
                    id = 1;
                    BackColor = Color.FromArgb(255, 50, 50, 50);
                    ForeColor = Color.White;
                    ForeMarkColor = Color.OrangeRed;
                    Level1BackColor = Color.FromArgb(255, 70, 70, 70);
                    Level1ForeColor = Color.White;
                    Level2BackColor = Color.FromArgb(255, 200, 200, 200);
                    Level2ForeColor = Color.Black;
                    break;
                // Schemes 1 and 2 share the background and foreground and differ only in that the
                // level 1 and level 2 colour pairs are swapped.
                case 2://Белый
                    BackColor = Color.FromArgb(255, 50, 50, 50);
                    ForeColor = Color.White;
                    ForeMarkColor = Color.OrangeRed;
                    Level1BackColor = Color.FromArgb(255, 200, 200, 200);
                    Level1ForeColor = Color.Black;
                    Level2BackColor = Color.FromArgb(255, 70, 70, 70);
                    Level2ForeColor = Color.White;
                    break;
                case 3:
                    BackColor = Color.White;
                    ForeColor = Color.Black;
                    ForeMarkColor = Color.OrangeRed;
                    Level1BackColor = Color.FromArgb(255, 200, 200, 200);
                    Level1ForeColor = Color.Black;
                    Level2BackColor = Color.FromArgb(255, 70, 70, 70);
                    Level2ForeColor = Color.White;
                    break;
                case 4:
                    BackColor = Color.Black;
                    ForeColor = Color.White;
                    ForeMarkColor = Color.OrangeRed;
                    Level1BackColor = Color.FromArgb(255, 70, 70, 70);
                    Level1ForeColor = Color.White;
                    Level2BackColor = Color.FromArgb(255, 200, 200, 200);
                    Level2ForeColor = Color.Black;
                    break;
            }

            // Pens and brushes are built after the switch so they take the colours just set;
            // assigning a colour property alone later leaves these objects on the old colour.
            ForePen = new Pen(ForeColor, 2);
            ForeThinPen = new Pen(ForeColor, 1);

            Level1ForeBrush = new SolidBrush(Level1ForeColor);
            Level2ForeBrush = new SolidBrush(Level2ForeColor);
            Level2BackBrush = new SolidBrush(Level2BackColor);

            _colorScheme = id;
        }

        public static void NextColorScheme()
        {
            // Example: from scheme 4 this asks for 5, which the default branch turns back into 1,
            // so repeated calls cycle 1, 2, 3, 4, 1.
            SetColorScheme(_colorScheme + 1);
        }
    }
}
