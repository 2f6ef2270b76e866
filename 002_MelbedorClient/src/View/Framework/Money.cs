/*
 * Formats currency amounts as comma-grouped digits, or in short scaled forms with one decimal and
 * a unit suffix.
 */
using System.Globalization;
using System.Text;

namespace Melbedor.Client.View.Framework;

public static class Money
{
   public static string Format(long value)
   {
      var negative = value < 0;
      var digits = negative ? value.ToString()[1..] : value.ToString();
      var builder = new StringBuilder(digits.Length + digits.Length / 3 + 1);
      for (var i = 0; i < digits.Length; i++)
      {
         // A comma goes before each digit whose remaining count is a multiple of three, so
         // -1234567 becomes -1,234,567.
         if (i > 0 && (digits.Length - i) % 3 == 0) builder.Append(',');
         builder.Append(digits[i]);
      }
      return negative ? "-" + builder : builder.ToString();
   }

   public static string Short(long value)
   {
      // Takes the absolute value so negatives pick the same unit, for example -2500 gives -2.5 N.
      var magnitude = value >= 0 ? value : -(value + 1) + 1;
      return magnitude switch
      {
         >= 1_000_000_000L => Scaled(value, 1_000_000_000L, "T"),
         >= 1_000_000L => Scaled(value, 1_000_000L, "Tr"),
         >= 1_000L => Scaled(value, 1_000L, "N"),
         _ => value.ToString()
      };
   }

   private static string Scaled(long value, long unit, string suffix) =>
      (value / (double)unit).ToString("0.#", CultureInfo.InvariantCulture) + " " + suffix;
}
