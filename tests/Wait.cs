using System;
using System.Threading;

using Xunit;

namespace Tests
{
    public static class Wait
    {
        // Waits up to ms for done, and fails when it is still false.
        public static void For(Func<bool> done, int ms = 3000)
        {
            for (var i = 0; i < ms / 50 && !done(); i++) Thread.Sleep(50);
            Assert.True(done());
        }
    }
}
