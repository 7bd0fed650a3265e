namespace BiomeLock
{
    // Re-evaluates the local player's restriction once after its private keys change,
    // on the next HUD frame instead of the next quarter-second apply tick.
    internal static class BiomeLock_KeyRefresh
    {
        private static bool _pending;

        internal static void NotifyKeysChanged() => _pending = true;

        internal static void TryRunPending()
        {
            if (!_pending || !BiomeLockKeys.IsInMainScene())
                return;

            _pending = false;
            BiomeLock_SE.ApplyOrRemove(Player.m_localPlayer!);
        }
    }
}
