// Stand-in for the maker's GALMEZA.CommonModels.Interfaces (not available): the contracts the library implements.
namespace GALMEZA.CommonModels.Interfaces
{
    /// <summary>
    /// One lighting pattern: the lamp address it is meant for (null for all) and its text.
    /// </summary>
    public interface IVisionLightingPattern
    {
        int? Address { get; }
        string Pattern { get; }
    }

    /// <summary>
    /// A device that applies vision lighting patterns.
    /// </summary>
    public interface IVisionLightingDevice
    {
    }

    /// <summary>
    /// A settings object edited in a form and serialized apart from its editable view.
    /// </summary>
    public interface IEditableSettingDescriptor
    {
    }
}
