/*
 * Draws a random byte size near a target: 75% to 125% of targetMegs in units of 1,500 or 10,000
 * bytes. For example, 2.0 gives 150 to 249 × 10,000.
 */
using System;

namespace Jalsatro.WinClient.Business.Simulation
{
    public static class SimulationUtils
    {
        private static readonly Random _rand = new Random();

        public static long GetSize(double targetMegs, bool small)
        {
            var min = (int)Math.Ceiling(targetMegs * 75);
            var max = (int)Math.Ceiling(targetMegs * 125);

            return _rand.Next(min, max) * (small ? 1500L : 10000L);
        }
    }
}
