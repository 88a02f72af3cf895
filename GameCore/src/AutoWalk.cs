namespace GameCore
{
    /// <summary>
    /// Walk on your own, until you press a new walk direction or start a mouse run.
    /// </summary>
    public sealed class AutoWalk
    {
        private int _lastForward;
        private int _lastStrafe;
        private bool _lastMouseRun;

        public bool IsOn { get; private set; }

        /// <summary>Call once with the axes the keyboard and mouse already resolved.</summary>
        public void Update(bool togglePressed, float forward, float strafe, bool mouseRun)
        {
            var forwardDirection = DirectionOf(forward);
            var strafeDirection = DirectionOf(strafe);

            // Only a change of direction overrides; holding the same key, or letting go, does not
            // cancel.
            var overriding =
                (forwardDirection != 0 && forwardDirection != _lastForward)
                || (strafeDirection != 0 && strafeDirection != _lastStrafe)
                || (mouseRun && !_lastMouseRun);

            // Baselines are updated every call, including when the toggle is pressed, so a key
            // held through a toggle does not then cancel it.
            _lastForward = forwardDirection;
            _lastStrafe = strafeDirection;
            _lastMouseRun = mouseRun;

            // The toggle wins over an override in the same call.
            if (togglePressed)
            {
                IsOn = !IsOn;
            }
            else if (overriding)
            {
                IsOn = false;
            }
        }

        /// <summary>
        /// Cancel without disturbing the baselines, so input already held is
        /// not read as a new override afterwards.
        /// </summary>
        public void Stop()
        {
            // The last-seen directions are left as they were, so only a later change cancels
            // again.
            IsOn = false;
        }

        private static int DirectionOf(float axis)
            => axis > 0f ? 1 : axis < 0f ? -1 : 0;
    }
}
