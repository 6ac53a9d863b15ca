/*
 * Polls the condition every 100 ms until it holds or the given seconds (30 by default) pass,
 * returning whether it held. The condition is checked at least once even with zero seconds.
 */
using System;
using System.Threading;

namespace Backend.Tests.Infrastructure
{
    public static class Wait
    {
        public static bool Until(Func<bool> condition, int seconds = 30)
        {
            var end = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.UtcNow > end) return false;
                Thread.Sleep(100);
            }
            return true;
        }
    }
}
