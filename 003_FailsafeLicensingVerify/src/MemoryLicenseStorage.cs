/*
 * Keeps license state per app id in a concurrent dictionary owned by this instance, so it lasts
 * only as long as the instance.
 */
using System.Collections.Concurrent;

namespace Failsafe.Licensing.Verify
{
  public class MemoryLicenseStorage : ILicenseStorage
  {
    private readonly ConcurrentDictionary<string, StoredLicenseState> _store = new();

    public StoredLicenseState? LoadState(string appId)
    {
      return _store.TryGetValue(appId, out var state) ? state : null;
    }

    public void SaveState(string appId, StoredLicenseState state)
    {
      // Stores the reference, so later changes to the saved object show up in later loads.
      _store[appId] = state;
    }

    public void ClearState(string appId)
    {
      _store.TryRemove(appId, out _);
    }
  }
}
