// Stand-in of the microscope SDK (Fei.Common.Metadata): not the vendor's code.
namespace Fei.Common.Metadata
{
    /// <summary>The beam an image or a setting belongs to. Spellings of older SDK versions are aliases.</summary>
    public enum BeamType
    {
        Electron,
        Ion,
        ElectronBeam = Electron,
        ElectronBeamDataType = Electron,
        ES = Electron,
        IonBeam = Ion,
        ION = Ion,
    }
}
