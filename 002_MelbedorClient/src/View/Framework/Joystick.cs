/*
 * Turns a drag into a normalised direction and magnitude. Begin anchors the centre at the touch
 * point, Move clamps the knob to Radius and applies a 15% dead zone, and End clears the output
 * while leaving the last centre and knob positions.
 */
using System;

namespace Melbedor.Client.View.Framework;

public sealed class Joystick
{
   public static float Radius = 64f;
   public const float DeadZone = 0.15f;


   /// <summary>
   /// A touch counts when it lands within Radius + 106 px of the home point; Radius is a mutable
   /// static, so this follows it.
   /// </summary>
   public static float CaptureRadius => Radius + 106f;

   public bool Active { get; private set; }
   public float CentreX { get; private set; }
   public float CentreY { get; private set; }
   public float KnobX { get; private set; }
   public float KnobY { get; private set; }
   public float DirectionX { get; private set; }
   public float DirectionY { get; private set; }
   public float Magnitude { get; private set; }
   public bool Pushing => Active && Magnitude > 0f;


   public float OffsetX => KnobX - CentreX;
   public float OffsetY => KnobY - CentreY;

   public static bool Captures(float homeX, float homeY, float x, float y)
   {
      var dx = x - homeX;
      var dy = y - homeY;
      return dx * dx + dy * dy <= CaptureRadius * CaptureRadius;
   }

     public void Begin(float x, float y)
   {
      Active = true;
      CentreX = x;
      CentreY = y;
      Move(x, y);
   }

   public void Move(float x, float y)
   {
      if (!Active) return;

      var dx = x - CentreX;
      var dy = y - CentreY;
      var distance = (float)Math.Sqrt(dx * dx + dy * dy);

      if (distance > Radius)
      {
         dx = dx / distance * Radius;
         dy = dy / distance * Radius;
         distance = Radius;
      }
      KnobX = CentreX + dx;
      KnobY = CentreY + dy;

      // With Radius 64, distance 9 gives strength 0.14 and no output, while distance 40 gives
      // 0.625 and magnitude (0.625 − 0.15) / 0.85 ≈ 0.56; this exit also avoids dividing by a zero
      // distance.
      var strength = distance / Radius;
      if (strength < DeadZone)
      {
         DirectionX = 0f;
         DirectionY = 0f;
         Magnitude = 0f;
         return;
      }

      DirectionX = dx / distance;
      DirectionY = dy / distance;
      Magnitude = (strength - DeadZone) / (1f - DeadZone);
   }

   public void End()
   {
      Active = false;
      DirectionX = 0f;
      DirectionY = 0f;
      Magnitude = 0f;
   }
}
