using Common;
using Xunit;

namespace DumaThermAccess.Tests
{
    public class CommonTests
    {
        [Fact]
        public void WatchDogBarksWhenNotFedWithinItsInterval()
        {
            WatchDog watchDog = new WatchDog(0.2);
            bool barked = false;
            watchDog.Barked += faults => barked = true;
            watchDog.Feed(true);
            try
            {
                Assert.True(Polling.Until(() => barked));
            }
            finally
            {
                watchDog.Enable(false);
            }
        }

        [Fact]
        public void BadFeedsBarkAtOnceOnlyPastTheFaultsAllowed()
        {
            WatchDog watchDog = new WatchDog(60);
            ushort? barkedWith = null;
            watchDog.Barked += faults => barkedWith = faults;
            watchDog.FaultsAllowed = 2;
            watchDog.Feed(false);
            watchDog.Feed(false);
            Assert.Null(barkedWith);
            watchDog.Feed(false);
            Assert.Equal((ushort)3, barkedWith);

            WatchDog zeroTolerance = new WatchDog(60);
            bool barked = false;
            zeroTolerance.Barked += faults => barked = true;
            for (int feed = 0; feed < 5; feed++) zeroTolerance.Feed(false);
            Assert.False(barked);
        }

        [Fact]
        public void WordHelpersPutTheHighByteFirst()
        {
            Assert.Equal(0x1234, Basics.Bytes2Word(0x12, 0x34));
            Basics.Word2Bytes(0xABCD, out byte highByte, out byte lowByte);
            Assert.Equal(new byte[] { 0xAB, 0xCD }, new[] { highByte, lowByte });
            Assert.Equal(new byte[] { 0xAB, 0xCD }, new[] { Basics.HighWordByte(0xABCD), Basics.LowWordByte(0xABCD) });
            Assert.Equal(new byte[] { 1, 2, 3 }, Basics.CombinedByteArray(new byte[] { 1 }, new byte[] { 2, 3 }));
        }

        [Fact]
        public void TimingExpiresAfterItsDelay()
        {
            Timing timing = new Timing(300);
            Assert.False(timing.TimeExpired);
            Assert.True(Polling.Until(() => timing.TimeExpired));
        }
    }
}
