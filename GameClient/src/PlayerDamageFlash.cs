using GameCore;
using UnityEngine;

namespace GameClient
{
    /// Flashes the local player's body when a hit lands, as the server reports one. The tint is
    /// bound again whenever the runner's local body changes or the binding has been lost.
    [RequireComponent(typeof(SimRunner))]
    public class PlayerDamageFlash : MonoBehaviour
    {
        private SimRunner _runner;
        private CombatHud _hud;
        private Transform _bound;
        private readonly DamageTint _tint = new DamageTint();

        private void Awake()
        {
            _runner = GetComponent<SimRunner>();
        }

        private void LateUpdate()
        {
            var body = _runner != null ? _runner.LocalBody : null;
            if (body == null)
            {
                // Cleared so that the same body coming back is bound again.
                _bound = null;
                return;
            }

            // Also rebinds when the tint has lost its binding, even if the body is unchanged.
            if (body != _bound || !_tint.IsBound)
            {
                _tint.Bind(body.gameObject);
                _bound = body;
            }

            var combat = Hud()?.Combat;
            if (combat == null)
            {
                // With no HUD or combat state there is no flash, rather than the last tint being
                // held.
                _tint.Set(0f);
                return;
            }

            _tint.Fade(combat.HurtSecondsAgo);
        }

        // Cached: this runs every frame and GetComponent isn't free. Left to retry only while it
        // comes back null.
        private CombatHud Hud()
        {
            if (_hud == null)
                _hud = GetComponent<CombatHud>();
            return _hud;
        }
    }
}
