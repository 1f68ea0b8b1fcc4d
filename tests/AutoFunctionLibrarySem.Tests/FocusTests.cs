using AutoFunctionLibrarySem.Interfaces.Types;
using Xunit;

namespace AutoFunctionLibrarySem.Tests
{
    public class FocusTests
    {
        [Fact]
        public void AutoFocusVolumeScopeFocusesFromADefocusedStart()
        {
            using (var host = new TestHost("AutoFocus_VolumeScope.xml"))
            {
                Assert.Equal(20e-6, host.Microscope.ElectronBeam.WorkingDistance.TargetValue.Value - host.Microscope.BestWorkingDistance, 9);
                var result = host.Library.CreateAutoFunction("AutoFocus_VolumeScope").Start(0);
                Assert.Equal(AutoFunctionResult.Ok, result);
                Assert.InRange(host.Microscope.ElectronBeam.WorkingDistance.TargetValue.Value - host.Microscope.BestWorkingDistance, -1e-6, 1e-6);
            }
        }
    }
}
