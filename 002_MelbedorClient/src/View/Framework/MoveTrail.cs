using UnityEngine;

namespace Melbedor.Client.View.Framework
{
    /// <summary>
    /// The player's own recent move sends, in server map units. The server's position for us lags
    /// behind what we sent by about a round trip, so a state that lies on this trail is lag, and
    /// only one that lies off it is a real correction.
    /// </summary>
    public sealed class MoveTrail
    {
        // At 20 sends a second this holds the last 6 seconds of movement.
        private const int Capacity = 120;

        // Points this much older than one round trip are still searched, for jitter and for the
        // server's own tick.
        private const float Slack = 0.5f;

        // Until a ping has come back, the round trip is taken as this.
        private const float DefaultRoundTrip = 0.2f;

        private readonly float[] _time = new float[Capacity];
        private readonly float[] _x = new float[Capacity];
        private readonly float[] _y = new float[Capacity];
        // _next is where the next point goes; _count stops at Capacity, after which the oldest
        // point is overwritten.
        private int _next;
        private int _count;
        private float _roundTrip = DefaultRoundTrip;

        /// <summary>Records one move as it is sent.</summary>
        public void Add(float time, float x, float y)
        {
            _time[_next] = time;
            _x[_next] = x;
            _y[_next] = y;
            _next = (_next + 1) % Capacity;
            if (_count < Capacity) _count++;
        }

        /// <summary>
        /// The latest measured ping, in milliseconds. It widens or narrows how far back the trail
        /// is searched.
        /// </summary>
        public void SetRoundTrip(int rttMs)
        {
            // A negative reading is ignored; zero is kept, the slack still covers the server tick.
            if (rttMs < 0) return;
            _roundTrip = rttMs / 1000f;
        }

        /// <summary>
        /// How far the server's position lies from where we have been lately: the nearest of the
        /// current map position and every stretch walked between sends within the last round
        /// trip (plus slack). Zero means the server is exactly somewhere on our path.
        /// </summary>
        public float DistanceTo(float time, float serverX, float serverY, float mapX, float mapY)
        {
            var server = new Vector2(serverX, serverY);
            // The stretch from the newest send to where we stand now counts too.
            Vector2 newer = new Vector2(mapX, mapY);
            float best = Vector2.Distance(server, newer);
            float oldest = time - _roundTrip - Slack;
            for (int i = 0; i < _count; i++)
            {
                // Walks from the newest point back, so the search can stop at the first one too old.
                int at = (_next - 1 - i + Capacity) % Capacity;
                var point = new Vector2(_x[at], _y[at]);
                best = Mathf.Min(best, ToSegment(server, point, newer));
                if (_time[at] < oldest) break;
                newer = point;
            }
            return best;
        }

        private static float ToSegment(Vector2 p, Vector2 a, Vector2 b)
        {
            Vector2 ab = b - a;
            float length = ab.sqrMagnitude;
            // A stretch of zero length (standing still) is a single point.
            if (length < 1E-06f) return Vector2.Distance(p, a);
            float t = Mathf.Clamp01(Vector2.Dot(p - a, ab) / length);
            return Vector2.Distance(p, a + ab * t);
        }
    }
}
