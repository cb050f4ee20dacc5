/*
 * Generates a random password and shows it once in a modal dialog. Generate draws every character
 * from a cryptographic random source. It takes one character from each of the four sets, fills the
 * rest from their union, then shuffles the array. Show displays the result read-only, with a
 * button that copies it to the clipboard.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Security.Cryptography;
using System.Windows.Forms;

namespace Podgotvitelyat
{
    static class Passwords
    {
        // Без 0/O/1/l/I — да се чете от писмо.
        const string Upper = "ABCDEFGHJKLMNPQRSTUVWXYZ";
        const string Lower = "abcdefghijkmnopqrstuvwxyz";
        const string Digit = "23456789";
        const string Sym = "!#$%&*+-=?@_";

        /// <summary>
        /// The result is max(len, 4) characters long. With len 16 it has 4 guaranteed characters
        /// plus 12 from the union; any len up to 4 yields exactly 4, one per set.
        /// </summary>
        public static string Generate(int len)
        {
            string all = Upper + Lower + Digit + Sym;
            using (var rng = RandomNumberGenerator.Create())
            {
                // pick reads four fresh random bytes as an unsigned 32-bit number and takes it
                // modulo the set length to index the set, so each call consumes new randomness
                // from the same generator.
                Func<string, char> pick = set =>
                {
                    var b = new byte[4]; rng.GetBytes(b);
                    return set[(int)(BitConverter.ToUInt32(b, 0) % (uint)set.Length)];
                };
                var chars = new[] { pick(Upper), pick(Lower), pick(Digit), pick(Sym) }
                    .Concat(Enumerable.Range(0, Math.Max(0, len - 4)).Select(_ => pick(all)))
                    .ToArray();
                // This is a Fisher–Yates shuffle: each position i from the end swaps with a random
                // j in [0, i]. Without it the upper, lower, digit and symbol characters would
                // always occupy the first four places.
                for (int i = chars.Length - 1; i > 0; i--)
                {
                    var b = new byte[4]; rng.GetBytes(b);
                    int j = (int)(BitConverter.ToUInt32(b, 0) % (uint)(i + 1));
                    var t = chars[i]; chars[i] = chars[j]; chars[j] = t;
                }
                return new string(chars);
            }
        }

        /// <summary>
        /// ShowDialog blocks until the user closes the form. The form and its controls are disposed
        /// by the using block on return.
        /// </summary>
        public static void Show(IWin32Window owner, string pw)
        {
            using (var f = new Form
            {
                Text = "Паролата на SQL", ClientSize = new Size(470, 200),
                FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent,
                MaximizeBox = false, MinimizeBox = false, Font = Theme.Base, BackColor = Color.White,
            })
            {
                var box = new TextBox
                {
                    Text = pw, ReadOnly = true, Font = new Font("Consolas", 16f),
                    Width = 420, Location = new Point(24, 52), BackColor = Theme.Back,
                };
                var note = new Label
                {
                    Text = "Запиши я в паролите на клиента — тя не се праща никъде и няма да се покаже пак.",
                    AutoSize = true, MaximumSize = new Size(420, 0), ForeColor = Theme.Muted,
                    Location = new Point(24, 16),
                };
                var copy = Theme.Primary("Копирай");
                var close = Theme.Secondary("Готово");
                copy.Location = new Point(24, 120); close.Location = new Point(184, 120);
                // Clipboard errors are swallowed. The button text changes only when SetText
                // succeeds.
                copy.Click += (_, __) => { try { Clipboard.SetText(pw); copy.Text = "Копирано ✓"; } catch { } };
                close.Click += (_, __) => f.Close();
                f.Controls.Add(note); f.Controls.Add(box); f.Controls.Add(copy); f.Controls.Add(close);
                // Enter triggers the close button.
                f.AcceptButton = close;
                f.ShowDialog(owner);
            }
        }
    }
}
