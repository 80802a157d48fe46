/*
 * Checks how MagiComUtils and MagiCOM behave when BelviLix cannot be attached: nothing counts as
 * loaded, attribute reads throw, and the not-loaded message appears through GetLastCallString only
 * while a logging switch is on.
 */
using System;
using BelviLix.Plugins.AutoCAD.BL.Utils;
using Xunit;

namespace BelviLix.Plugins.Tests
{
    // Mono has no Marshal.GetActiveObject, so BelviLix is never attached here.
    public class MagiCOMTests
    {
        [Fact]
        public void WithoutBelviLixTheUnitIsNotTreatedAsABelviLixPartAndAttachIsRetried()
        {
            MagiComUtils first = MagiComUtils.GetMagiComUtilsInstance();

            Assert.False(first.IsBelviLixLoaded(20130400));
            // A failed attach is not kept, so the next call builds a new instance.
            Assert.NotSame(first, MagiComUtils.GetMagiComUtilsInstance());
        }

        [Fact]
        public void WithoutBelviLixAnAttributeReadFailsAsNotLoaded()
        {
            var ex = Assert.Throws<ApplicationException>(() => MagiComUtils.GetMagiComUtilsInstance().GetPartAttribute<string>("2A0", "/part/usercode"));

            Assert.Equal("BelviLix is not loaded", ex.Message);
        }

        [Theory]
        [InlineData(nameof(MagiCOM.TrackCalls))]
        [InlineData(nameof(MagiCOM.LogErrors))]
        [InlineData(nameof(MagiCOM.LogEverything))]
        public void NotLoadedIsTheLastCallUntilASwitchIsTurnedOff(string switchName)
        {
            var mc = new MagiCOM();
            // The switch is set by name, so one test covers all three boolean properties.
            var property = typeof(MagiCOM).GetProperty(switchName);

            Assert.False(mc.IsLoaded());
            property.SetValue(mc, true);
            Assert.Equal("BelviLix is not loaded", mc.GetLastCallString());
            property.SetValue(mc, false);
            Assert.Equal(string.Empty, mc.GetLastCallString());
        }
    }
}
