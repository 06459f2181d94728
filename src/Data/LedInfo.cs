/*
 * Describes one LED command as a color, a duration mode and an offset. The private constructor
 * forces use of On, Blink and Off, which set Duration to 2, 1 and 0; only Blink takes an offset.
 */
namespace eStation.Common.Data;

public class LedInfo
{
 public int Color { get; }
 public int Duration { get; }
 public int Offset { get; }

 private LedInfo(int color, int duration = 2, int offset = 0)
 {
  Color = color;
  Duration = duration;
  Offset = offset;
 }

 public static LedInfo On(int color)
 {
  return new LedInfo(color, 2);
 }

 public static LedInfo Blink(int color, int offset = 0)
 {
  return new LedInfo(color, 1, offset);
 }

 public static LedInfo Off(int color)
 {
  return new LedInfo(color, 0);
 }
}
