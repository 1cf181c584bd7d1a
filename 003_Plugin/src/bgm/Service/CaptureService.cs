using Calabash.Common;
using bgm.Abstract;

namespace bgm.Service
{
    /// <summary>
    /// Main's capture mode is read by the view alone, so there is nothing captured to release.
    /// </summary>
    [Inject(LifetimeType.Singleton)]
    public class CaptureService : ICaptureService
    {
        public void Dispose()
        {
        }
    }
}
