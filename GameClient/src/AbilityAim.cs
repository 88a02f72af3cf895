using GameCore;
using UnityEngine;

namespace GameClient;

[RequireComponent(typeof(SimRunner))]
public class AbilityAim : MonoBehaviour
{
    public static bool IsAiming { get; private set; }

    // A LEFT press that began while aiming and outside every panel: its release
    // belongs to this system and fires the ability.
    private static bool _pressWasAiming;

    // The frame of the last LEFT release this system consumed, so other systems
    // can leave that same release alone.
    private static int _releasedFrame = -1;

    // A RIGHT press that cancelled aiming, so its UP is this system's and not
    // the character's to turn into an order.
    private static bool _rightWentToAiming;

    private const float MaxProbe = 120f;
    private const float ProbeStep = 0.5f;
    private const int Refinements = 8;

    private static readonly Color InRange = new(0.35f, 0.9f, 0.4f, 0.5f);
    private static readonly Color OutOfRange = new(0.95f, 0.3f, 0.25f, 0.5f);

    private SimRunner _runner;
    private Camera _camera;
    private GroundSector _ring;
    private GroundSector _fill;
    private AbilityId _aiming;

    private CombatHud _hud;

    /// <summary>
    /// True for the whole press while aiming, and also on the frame of the consumed release, after
    /// _pressWasAiming has already been cleared.
    /// </summary>
    public static bool OwnsLeftButton => _pressWasAiming || _releasedFrame == Time.frameCount;

    public static bool OwnsRightButton => _rightWentToAiming;

    public AbilityId Aiming => _aiming;

    private void Awake()
    {
        _runner = GetComponent<SimRunner>();
    }

    // Looked up lazily rather than in Awake.
    private CombatHud Hud()
    {
        if (_hud == null)
        {
            _hud = GetComponent<CombatHud>();
        }
        return _hud;
    }

    public void Begin(AbilityId ability)
    {
        // Abilities with no ground radius cannot be aimed, so the call leaves aiming state alone.
        if (Abilities.GroundRadius(ability) <= 0f)
        {
            return;
        }
        _aiming = ability;
        IsAiming = true;
    }

    public void Cancel()
    {
        _aiming = AbilityId.None;
        IsAiming = false;
        // Dropping a pending press keeps a release after cancelling from firing.
        _pressWasAiming = false;
        _ring?.SetActive(false);
        _fill?.SetActive(false);
    }

    private void Update()
    {
        var client = _runner.ActiveClient;

        // Runs before the IsAiming check so the right-button claim clears even after aiming has
        // ended.
        if (_rightWentToAiming && Input.GetMouseButtonUp(1))
        {
            _rightWentToAiming = false;
        }

        if (!IsAiming)
        {
            return;
        }
        // Losing the client or input focus to a text field ends aiming rather than pausing it.
        if (client == null || !client.IsReady || GameHud.IsCapturingInput || ChatPanel.IsTyping)
        {
            Cancel();
            return;
        }

        // A right press cancels aiming and claims its own release, so that release
        // is not read as an order. The release check above runs first, so the claim
        // set here lasts until the next UP.
        if (Input.GetMouseButtonDown(1))
        {
            Cancel();
            _rightWentToAiming = true;
            return;
        }

        var collision = _runner.Collision;
        var camera = ResolveCamera();
        var me = client.PredictedState;

        // With no floor under the cursor, hide the indicator.
        if (camera == null || collision == null || !TryGroundAtCursor(camera, collision, me.Position.Y, out var point))
        {
            _ring?.SetActive(false);
            _fill?.SetActive(false);
            return;
        }
        // The range test uses the support height at the hit point, not the ray's own Y.
        var probe = new System.Numerics.Vector3(
            point.x, collision.SupportHeightAt(point.x, point.z, me.Position.Y), point.z);

        var hud = Hud();
        // With no CombatHud, only reach is checked, not whether the ability can be activated.
        bool inRange = (hud == null || hud.Book.CanActivate(_aiming, client.LatestServerTick))
            && Abilities.IsGroundPointInReach(_aiming, me, probe);

        Draw(point, collision, me.Position.Y, inRange);

        // Only a LEFT press that began outside every panel can fire on its release.
        if (Input.GetMouseButtonDown(0) && !_runner.LeftPressWentToAPanel)
        {
            _pressWasAiming = true;
        }
        // A release fires only if the matching press was recorded while aiming; a press made
        // before Begin is ignored.
        if (!(Input.GetMouseButtonUp(0) && _pressWasAiming))
        {
            return;
        }
        // Stamp the release so other systems leave it alone this frame.
        _releasedFrame = Time.frameCount;
        // Cleared before the camera and range checks, so a refused click needs a fresh press.
        _pressWasAiming = false;

        // The claim check: a release ending a camera drag must not fire the ability too.
        if (_runner.LeftClickWentToTheCamera)
        {
            return;
        }

        // Out of range is a refused click, not a cancel: Diablo 3 lets you keep aiming
        // and wait for a mob to walk into the ring.
        if (!inRange)
        {
            return;
        }
        // Cancel comes after activation so the aimed ability id is still set when it is sent.
        client.ActivateAbility((byte)_aiming, InteractTarget.None, point.x, point.z);
        Cancel();
    }

    /// <summary>
    /// Marches along the cursor ray in 0.5-unit steps up to 120 units, then bisects the step where
    /// the ray crosses the support surface. Eight halvings narrow it to about 0.002 units. Returns
    /// false if no crossing lies within reach.
    /// </summary>
    private static bool TryGroundAtCursor(Camera camera, CollisionWorld collision, float feetY, out Vector3 point)
    {
        point = default;
        var ray = camera.ScreenPointToRay(Input.mousePosition);

        // Which side of the support surface the ray starts on; the first sample on the
        // other side marks the crossing.
        bool above = ray.origin.y >= collision.SupportHeightAt(ray.origin.x, ray.origin.z, feetY);

        float last = 0f;
        for (float t = ProbeStep; t <= MaxProbe; t += ProbeStep)
        {
            var p = ray.GetPoint(t);
            if ((p.y >= collision.SupportHeightAt(p.x, p.z, feetY)) == above)
            {
                last = t;
                continue;
            }

            // It crossed between the last two samples: refine inside that step.
            float lo = last;
            float hi = t;
            for (int i = 0; i < Refinements; i++)
            {
                float mid = (lo + hi) * 0.5f;
                var m = ray.GetPoint(mid);
                if ((m.y >= collision.SupportHeightAt(m.x, m.z, feetY)) == above)
                {
                    lo = mid;
                }
                else
                {
                    hi = mid;
                }
            }
            // hi is always on the far side of the surface, so the point lies just past the
            // crossing.
            point = ray.GetPoint(hi);
            return true;
        }
        return false;
    }

    private void Draw(Vector3 point, CollisionWorld collision, float feetY, bool inRange)
    {
        float radius = Abilities.GroundRadius(_aiming);
        Color colour = inRange ? InRange : OutOfRange;

        // Built on first draw and reused; the fill is a translucent disc and the ring a thin, more
        // opaque band.
        _fill ??= new GroundSector("AbilityAimFill", colour, transform, 0f, 0.35f);
        _ring ??= new GroundSector("AbilityAimRing", colour, transform, 0.02f, 1f);
        _fill.SetColour(colour);
        _ring.SetColour(colour);
        _fill.SetActive(true);
        _ring.SetActive(true);

        // A full disc around the cursor, with the ring as its outer band.
        _fill.Rebuild(point, 0f, radius, Mathf.PI, feetY, collision, 0f);
        // The ring covers the outer 15% of the radius, e.g. 4.25 to 5 for a radius of 5.
        _ring.Rebuild(point, 0f, radius, Mathf.PI, feetY, collision, radius * 0.85f);
    }

    private Camera ResolveCamera()
    {
        if (_camera == null)
        {
            _camera = Camera.main;
        }
        return _camera;
    }
}
