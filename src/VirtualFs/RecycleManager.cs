namespace VirtFsService.VirtualFs
{
    /// <summary>
    /// Recycle bin handling for the files of active CAPs. CapManager keeps one instance; no
    /// operation is called on it yet, so it holds no state.
    /// </summary>
    public class RecycleManager
    {
    }
}
