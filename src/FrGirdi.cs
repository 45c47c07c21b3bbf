/*
 * Builds WPF number inputs: a right-aligned digit-only box, a variant with − and + buttons around
 * it, and Enter-key movement through a grid of such boxes. Deger reads any box back as a
 * non-negative long, and the stepper buttons use it, so a bad entry steps from 0.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CY.Arayuz;

namespace FirinRota;

/// Sayı girişleri: basit büyük sayı kutusu,
/// ± adımlı sayı kutusu ve Enter ile aşağı kaydırma.
public static class FrGirdi
{
    public static TextBox AdetKutusu(long deger, bool salt = false, double genislik = 64)
    {
        var t = new TextBox { Text = deger.ToString(CultureInfo.InvariantCulture), Width = genislik, TextAlignment = TextAlignment.Right, IsReadOnly = salt, VerticalContentAlignment = VerticalAlignment.Center, Padding = new Thickness(4, 3, 6, 3), MinHeight = 28 };
        if (salt) t.Opacity = 0.75;
        // Rejects any typed chunk that contains a non-digit, so minus signs and separators cannot
        // be typed in.
        t.PreviewTextInput += (_, e) => e.Handled = !e.Text.All(char.IsDigit);
        t.GotKeyboardFocus += (_, _) => t.SelectAll();
        return t;
    }

    /// <summary>
    /// Blank, unparsable or out-of-range text gives 0, and negatives clamp to 0; e.g. "abc" gives 0
    /// and "-5" gives 0.
    /// </summary>
    public static long Deger(TextBox t) => long.TryParse(t.Text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? Math.Max(0, v) : 0;
    public static bool Bos(TextBox t) => t.Text.Trim().Length == 0;

    /// − [kutu] + adımlı sayı kutusu. Enter'da alta geçilsin diye TextBox'ı da döndürür.
    public static (FrameworkElement Gorunum, TextBox Kutu) Adim(long deger, bool salt = false)
    {
        var kutu = AdetKutusu(deger, salt, 70);
        if (salt)
        {
            kutu.HorizontalAlignment = HorizontalAlignment.Right;
            // A read-only stepper gets no buttons; the box is returned in both slots so callers
            // always have a box to wire up.
            return (kutu, kutu);
        }
        // Decrement stops at 0, so "0" stays "0".
        var azalt = Ui.Buton("−", "ikincil", onTik: () => kutu.Text = Math.Max(0, Deger(kutu) - 1).ToString(CultureInfo.InvariantCulture), ipucu: "Azalt");
        var artir = Ui.Buton("+", "ikincil", onTik: () => kutu.Text = (Deger(kutu) + 1).ToString(CultureInfo.InvariantCulture), ipucu: "Artır");
        azalt.MinWidth = 36; artir.MinWidth = 36;
        foreach (FrameworkElement e in new FrameworkElement[] { azalt, kutu, artir }) e.VerticalAlignment = VerticalAlignment.Center;
        kutu.MinHeight = 34; kutu.Margin = new Thickness(0);
        var gorunum = Ui.Yatay(4, azalt, kutu, artir);
        gorunum.HorizontalAlignment = HorizontalAlignment.Right;
        return (gorunum, kutu);
    }

    /// Enter'a basılınca aynı sütundaki alttaki kutuya (sütun bitince bir sağdaki sütunun başına) geç.
    public static void EnterIleAsagi(IReadOnlyList<IReadOnlyList<TextBox>> izgara)
    {
        for (int r = 0; r < izgara.Count; r++)
            for (int c = 0; c < izgara[r].Count; c++)
            {
                // Copies the loop indices so each handler keeps its own cell position rather than
                // the loop's final values.
                int rr = r, cc = c;
                izgara[r][c].KeyDown += (_, e) =>
                {
                    if (e.Key != Key.Enter) return;
                    e.Handled = true;
                    // Goes to the next row in the same column if that row has one, otherwise to
                    // the top of the next column, counted by row 0. E.g. with 3 rows and 2
                    // columns, Enter at [2][0] moves to [0][1], while at [2][1] it gives null and
                    // focus stays.
                    TextBox? sonraki = rr + 1 < izgara.Count && cc < izgara[rr + 1].Count ? izgara[rr + 1][cc]
                        : cc + 1 < izgara[0].Count ? izgara[0][cc + 1] : null;
                    sonraki?.Focus();
                };
            }
    }
}
