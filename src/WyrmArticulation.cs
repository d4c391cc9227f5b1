using UnityEngine;

namespace Cinder
{
    /// <summary>
    /// The one additive overlay every restrained pose shares. It layers a
    /// travelling ripple, a recoil flinch, a bracing lunge, a contact coil
    /// (the wyrm-body "loop"), the thrash and the entangled tear ON TOP of the
    /// procedural spline WITHOUT touching the spline.
    ///
    /// Displacement only: every rest ring keeps its index; turn-pair and F2
    /// scales are applied before this overlay by the caller, which references
    /// rings BY INDEX. Ripple and tear pushes are clamped to a fixed fraction
    /// of the body radius.
    ///
    /// Plain class; ONE instance per driver.
    /// </summary>
    public sealed class WyrmArticulation
    {
        struct Ripple
        {
            public bool Active;
            public int Origin;       // ring the impulse propagates OUT of
            public float Age;
            public float Amplitude;  // metres, at intensity 1
            public float Sign;       // +1 = impulse side slides +X, -1 = -X
        }

        public const int CoilStartRing = 4;
        public const int CoilEndRing = 24;
        public const int FlinchRings = 9;

        const int MaxRipples = 6;
        const int TearRings = 6;            // shallow tear — a few rings

        readonly WyrmCombatConfig _cfg;
        readonly int _rings;

        readonly Ripple[] _ripples = new Ripple[MaxRipples];

        float _flinchTarget, _flinch01, _flinchHold;
        Vector3 _flinchAwayWorld = Vector3.zero;
        float _lunge01;
        bool _lungeWinding;
        float _lungeSnapTimer;

        bool _coilActive, _coilLatched;
        float _coil01, _coilRadius, _coilPhase;
        Vector3 _coilAxisPoint, _coilAxisDir = Vector3.forward;
        float _coilSense = 1f, _coilAxialSign = 1f;     // latched at the first coiled ring

        bool _thrashActive;
        float _thrashTime;
        float _tearTimer = -1f;     // <0 = none; else seconds since snap
        int _tearStump;             // deepest torn ring

        bool _underActive;
        float _under01;

        float _time;                // articulation clock (render timing)
        public float PeakDisplacement { get; private set; }
        float _peakThisFrame;
        float _bodyRadius = 1.6f;

        public bool CoilActive => _coilActive;
        public float Coil01 => _coil01;
        public float Under01 => _under01;
        public bool UnderActive => _underActive;
        public float Lunge01 => _lunge01;

        public bool AnyActive
        {
            get
            {
                for (int i = 0; i < MaxRipples; i++) if (_ripples[i].Active) return true;
                return _flinch01 > 0f || _lunge01 > 0f || _coil01 > 0f
                    || _thrashActive || _tearTimer >= 0f || _under01 > 0f;
            }
        }

        public WyrmArticulation(WyrmCombatConfig config, int bodyRings)
        {
            _cfg = config;
            _rings = bodyRings;
        }

        /// <summary>Inject a ripple at the hit ring. The
        /// impulse scales with intensity and the per-stage RippleScale;
        /// same-tick multi-injects layer up to MaxRipples — each an additive
        /// perturbation, so order never matters.</summary>
        public void InjectRipple(int ring, Vector3 hitDirWorld, Vector3 ringRight,
                                 float impulse01, float stageScale)
        {
            // Takes the first free slot; with all six busy, the oldest ripple is overwritten, so a
            // burst of hits never drops the newest one.
            int slot = -1;
            float worstAge = -1f;
            for (int i = 0; i < MaxRipples; i++)
            {
                if (!_ripples[i].Active) { slot = i; break; }
                if (_ripples[i].Age > worstAge) { worstAge = _ripples[i].Age; slot = i; }
            }
            // The dot product picks which side the ring slides: a hit direction along ringRight
            // gives Sign +1.
            bool hitLeft = Vector3.Dot(hitDirWorld, ringRight) >= 0f;
            _ripples[slot] = new Ripple
            {
                Active = true,
                Origin = Mathf.Clamp(ring, 0, _rings - 1),
                Age = 0f,
                Amplitude = Mathf.Clamp01(impulse01) * _cfg.rippleAmplitude * stageScale,
                Sign = hitLeft ? 1f : -1f,
            };
        }

        /// <summary>Inject a flinch: recoil along the
        /// horizontal axis away from the impact, a touch of rearing head-up.</summary>
        public void InjectFlinch(Vector3 fromWorld, Vector3 headPos, float strength01)
        {
            Vector3 away = headPos - fromWorld;
            away.y = 0f;
            // A hit from directly above or below leaves no horizontal direction, so the flinch is
            // skipped rather than normalising a zero vector.
            if (away.sqrMagnitude < 1e-6f) return;
            _flinchAwayWorld = away.normalized;
            // Max keeps a stronger flinch already in progress from being weakened by a lighter hit
            // in the same hold.
            _flinchTarget = Mathf.Max(_flinchTarget, Mathf.Clamp01(strength01));
            // Each new flinch restarts the hold, so repeated hits keep the recoil up until they
            // stop.
            _flinchHold = _cfg.flinchAttackSeconds;
        }

        /// <summary>Lunge wind-up start.</summary>
        public void BeginLunge() { _lungeWinding = true; _lungeSnapTimer = 0f; }
        /// <summary>Releasing brace: snap to rest.</summary>
        public void SnapLunge() { _lungeWinding = false; _lungeSnapTimer = _cfg.lungeSnapSeconds; }
        /// <summary>Aborted brace: ease back to rest.</summary>
        public void CancelLunge() { _lungeWinding = false; _lungeSnapTimer = 0f; }

        /// <summary>Contact coil engage/relax. The body swings around
        /// axisPoint about ±axisDir; releasing relaxes the coil at the
        /// engage rate.</summary>
        public void SetCoil(bool active, Vector3 axisPoint, Vector3 axisDir, float radius)
        {
            _coilActive = active;
            if (!active) return;
            _coilAxisPoint = axisPoint;
            // A near-zero axis falls back to forward so the coil basis below never normalises a
            // zero vector.
            _coilAxisDir = axisDir.sqrMagnitude > 1e-6f ? axisDir.normalized : Vector3.forward;
            // A floor of 0.1 keeps the helix from collapsing onto the axis.
            _coilRadius = Mathf.Max(0.1f, radius);
        }

        public void SetThrash(bool active)
        {
            _thrashActive = active;
            if (!active) _thrashTime = 0f;
        }

        /// <summary>The slacken tear — rings up to the stump ring
        /// rock sideways for a short while.</summary>
        public void InjectTear(int stumpRing)
        {
            _tearTimer = 0f;
            _tearStump = Mathf.Clamp(stumpRing, 0, _rings - 1);
        }

        /// <summary>Start pitching the body under.</summary>
        public void BeginUnder() => _underActive = true;

        /// <summary>Stage transition / rebirth — every layer off and
        /// restartable.</summary>
        public void ResetAll()
        {
            for (int i = 0; i < MaxRipples; i++) _ripples[i].Active = false;
            _flinchTarget = _flinch01 = 0f;
            _lunge01 = 0f; _lungeWinding = false; _lungeSnapTimer = 0f;
            _coilActive = false;
            _coil01 = 0f;
            _coilLatched = false;
            _thrashActive = false;
            _thrashTime = 0f;
            _tearTimer = -1f;
            _underActive = false;
            _under01 = 0f;
        }

        /// <summary>Advance every layer's clock. The stage scale folds into the
        /// body radius here so the per-ring pass reads settled values.</summary>
        public void Tick(float dt, float stageScale)
        {
            _time += dt;
            // 1.6 is the body radius at stage scale 1; stage 0.5 gives 0.8. The 0.05 floor keeps
            // every clamp and reach cap above zero.
            _bodyRadius = 1.6f * Mathf.Max(0.05f, stageScale);
            // The peak published here is from the Apply pass of the previous frame, so readers see
            // one frame of lag.
            PeakDisplacement = _peakThisFrame;
            _peakThisFrame = 0f;

            // Ripples propagate, spread and die; a fully traversed or fully
            // decayed wave retires its slot.
            for (int i = 0; i < MaxRipples; i++)
            {
                if (!_ripples[i].Active) continue;
                _ripples[i].Age += dt;
                float front = _ripples[i].Age * _cfg.rippleSpeedRingsPerSec;
                float decay = Mathf.Exp(-_cfg.rippleDecay * _ripples[i].Age);
                // Retired once the front is two wavelengths past the tail or the amplitude has
                // fallen below 2%; e.g. origin 10 in 60 rings with wavelength 4 retires past front
                // 58.
                if (front > (_rings - _ripples[i].Origin) + 2f * _cfg.rippleWavelengthRings
                    || decay < 0.02f)
                    _ripples[i].Active = false;
            }

            // Flinch: fast attack, held briefly, then a slow release.
            if (_flinchHold > 0f)
            {
                _flinchHold -= dt;
                // A zero or tiny time falls back to a full step per tick instead of dividing by
                // zero; the same guard recurs below.
                float attack = _cfg.flinchAttackSeconds > 0.0001f ? dt / _cfg.flinchAttackSeconds : 1f;
                _flinch01 = Mathf.MoveTowards(_flinch01, _flinchTarget, attack);
            }
            else
            {
                float release = _cfg.flinchReleaseSeconds > 0.0001f ? dt / _cfg.flinchReleaseSeconds : 1f;
                _flinch01 = Mathf.MoveTowards(_flinch01, 0f, release);
                if (_flinch01 <= 0f) _flinchTarget = 0f;
            }

            if (_lungeWinding)
            {
                float rise = _cfg.lungeWindupSeconds > 0.0001f ? dt / _cfg.lungeWindupSeconds : 1f;
                _lunge01 = Mathf.MoveTowards(_lunge01, 1f, rise);
            }
            else
            {
                float fall = _lungeSnapTimer > 0f && _cfg.lungeSnapSeconds > 0.0001f
                    ? dt / _cfg.lungeSnapSeconds : dt / 0.5f;
                // The timer runs negative after the snap; only its sign is read.
                _lungeSnapTimer -= dt;
                _lunge01 = Mathf.MoveTowards(_lunge01, 0f, fall);
            }

            float coilRate = _cfg.coilEngageSeconds > 0.0001f ? dt / _cfg.coilEngageSeconds : 1f;
            _coil01 = Mathf.MoveTowards(_coil01, _coilActive ? 1f : 0f, coilRate);
            // The latch clears only once the coil has fully relaxed, so re-engaging mid-release
            // keeps the old phase and sense.
            if (_coil01 <= 0f && !_coilActive) _coilLatched = false;

            if (_thrashActive) _thrashTime += dt;

            if (_tearTimer >= 0f)
            {
                _tearTimer += dt;
                // The tear layer switches itself off once tearSeconds pass; -1 is the idle marker
                // read elsewhere.
                if (_tearTimer > _cfg.tearSeconds) _tearTimer = -1f;
            }

            // The under pitch settles to full over underSeconds.
            if (_underActive)
            {
                // The under pitch only ever rises; only ResetAll brings it back to zero.
                float target = 1f;
                float rate = _cfg.underSeconds > 0.0001f ? dt / _cfg.underSeconds : 1f;
                _under01 = Mathf.MoveTowards(_under01, target, rate);
            }
        }

        /// <summary>Ground one ring's frame with all layers applied, so the
        /// undulation perpendicular rides the LIVE right vector.</summary>
        public void Apply(int i, int liveRings,
                          ref Vector3 center, ref Vector3 fwd, ref Vector3 up, ref Vector3 right)
        {
            Vector3 disp = Vector3.zero;
            float rollDeg = 0f;
            // Ripple and tear pushes are capped at 0.6 body radius, e.g. 0.96 m at stage scale 1.
            float clampDisp = 0.6f * _bodyRadius;

            // Travelling ripple: spatial gauss x decay x sine wave along the
            // spine, relative to the ring's LIVE local frame so it travels with
            // the body through coils.
            float wave = 0f;
            for (int r = 0; r < MaxRipples; r++)
            {
                if (!_ripples[r].Active) continue;
                float dist = i - _ripples[r].Origin;
                // Rings ahead of the origin are skipped, so the wave only moves toward the tail.
                if (dist < 0f) continue;     // propagates toward the tail
                float front = _ripples[r].Age * _cfg.rippleSpeedRingsPerSec;
                float width = Mathf.Max(1f, _cfg.rippleWavelengthRings);
                float u = (dist - front) / width;
                // The gaussian width is one wavelength, with a floor of one ring so u never
                // divides by zero.
                float gauss = Mathf.Exp(-u * u * 2f);
                float phase = u * Mathf.PI * 2f;
                float decay = Mathf.Exp(-_cfg.rippleDecay * _ripples[r].Age);
                wave += _ripples[r].Amplitude * decay * gauss * Mathf.Sin(phase) * _ripples[r].Sign;
            }
            wave = Mathf.Clamp(wave, -clampDisp, clampDisp);

            if (_coilActive || _coil01 > 0f)
            {
                // A coiled stretch is a filled gap, not a shaken one: damp the
                // wave there by how hard the coil pulls.
                bool coiled = i >= CoilStartRing && i <= CoilEndRing;
                if (coiled)
                {
                    float cp = (i - CoilStartRing) / 20f;
                    float coilStrength = _coilActive ? 1f : _coil01;
                    // The damping is full in the middle of rings 4..24 and fades to none at the
                    // ends; e.g. ring 14 has cp 0.5, and the min of 0.5 times 4 is clamped to 1.
                    wave *= 1f - coilStrength * Mathf.Clamp01(Mathf.Min(cp, 1f - cp) * 4f);
                }
            }

            disp += right * wave + up * (wave * _cfg.rippleVerticalFraction);

            // Flinch: recoil-away + head-up, smoothstep-eased over the first
            // nine rings.
            if (_flinch01 > 0f && i < FlinchRings)
            {
                float e = 1f - i / (float)FlinchRings;
                e = e * e * (3f - 2f * e);
                // The flinch may reach twice the ripple clamp, as a head recoil reads larger than
                // a ripple.
                float dMax = Mathf.Min(_cfg.flinchAmplitude * _bodyRadius / 1.6f, clampDisp * 2f);
                disp += _flinchAwayWorld * (dMax * _flinch01 * e) + Vector3.up * (0.25f * dMax * _flinch01 * e);
            }

            // Lunge: the forward reach, fading linearly over the first nine
            // rings.
            if (_lunge01 > 0f && i < 9)
            {
                float e = 1f - i / 9f;
                float reach = _cfg.lungeExtend * _bodyRadius / 1.6f;
                disp += fwd * (reach * _lunge01 * e) + Vector3.up * (0.3f * reach * _lunge01 * e);
            }

            // Contact coil: rings 4..24 wrap around the axis point along
            // ±axisDir. Ring 0 is never touched.
            if (_coil01 > 0f && i >= CoilStartRing && i <= CoilEndRing)
            {
                float cp = (i - CoilStartRing) / 20f;
                float turns = Mathf.Max(0.25f, _cfg.coilTurns);
                float axialSpan = _cfg.coilPitchRadii * _coilRadius * turns;
                Vector3 radial0 = Vector3.Cross(_coilAxisDir, Vector3.up);
                // An axis parallel to world up makes the first cross product vanish, so world
                // right is used instead.
                if (radial0.sqrMagnitude < 1e-4f) radial0 = Vector3.Cross(_coilAxisDir, Vector3.right);
                radial0.Normalize();
                Vector3 radialT = Vector3.Cross(_coilAxisDir, radial0).normalized;

                // Latching happens on ring 4 only, so callers must apply ring 4 before rings 5..24
                // in a frame, or those rings use a stale phase.
                if (!_coilLatched && i == CoilStartRing)
                {
                    // Latch phase so the nearest ring barely moves (no pop),
                    // the travel sense from the swing direction, and the axial
                    // sign from which way the body heads along the axis.
                    Vector3 d0 = center - _coilAxisPoint;
                    _coilPhase = Mathf.Atan2(Vector3.Dot(d0, radialT), Vector3.Dot(d0, radial0));
                    Vector3 swingT = -fwd;
                    _coilAxialSign = Vector3.Dot(swingT, _coilAxisDir) >= 0f ? 1f : -1f;
                    Vector3 headingProbe = -radial0 * Mathf.Sin(_coilPhase) + radialT * Mathf.Cos(_coilPhase);
                    _coilSense = Vector3.Dot(swingT, headingProbe) >= 0f ? 1f : -1f;
                    _coilLatched = true;
                }

                float theta = _coilPhase + _coilSense * cp * turns * Mathf.PI * 2f;
                float axial = _coilAxialSign * axialSpan * (cp - 0.5f);
                Vector3 coilDelta = _coilAxisPoint
                                  + _coilAxisDir * axial
                                  + (radial0 * Mathf.Cos(theta) + radialT * Mathf.Sin(theta)) * _coilRadius
                                  - center;
                float reachCap = _cfg.coilMaxReachRadii * _bodyRadius;
                // The pull toward the helix is capped at coilMaxReachRadii body radii, so a far
                // axis point cannot fling rings across the world.
                if (coilDelta.magnitude > reachCap) coilDelta = coilDelta.normalized * reachCap;

                // The coil blend ramps over the first and last quarter of its span, so rings 4 and
                // 24 stay on the spline and the joins do not kink.
                float cEase = Mathf.Clamp01(Mathf.Min(cp, 1f - cp) * 4f);
                float cw = _coil01 * cEase;
                disp += coilDelta * cw;

                // Frame: blended with the helix tangent and banked into the turn.
                Vector3 tangent = _coilAxisDir * (_coilAxialSign * axialSpan / (turns * Mathf.PI * 2f))
                                + (-radial0 * Mathf.Sin(theta) + radialT * Mathf.Cos(theta)) * (_coilSense * _coilRadius);
                // The heading is the negated helix tangent, so fwd follows the body's travel
                // around the coil.
                fwd = Vector3.Slerp(fwd, -tangent.normalized, cw).normalized;
                rollDeg += 35f * _coilSense * cw;
            }

            // Thrash: a sideways sway in the rear body (rings 36+), growing
            // toward the tail and ramping in over thrashRampSeconds.
            if (_thrashActive && i >= 36)
            {
                // The weight runs from 0 at ring 36 to 1 at the tail; Max(1, …) keeps short bodies
                // from dividing by zero.
                float w = (i - 36) / (float)Mathf.Max(1, _rings - 1 - 36);
                float ramp = _cfg.thrashRampSeconds > 0.0001f
                    ? Mathf.Clamp01(_thrashTime / _cfg.thrashRampSeconds) : 1f;
                float amp = Mathf.Min(_cfg.thrashAmplitudeRadii * _bodyRadius, 0.8f * _bodyRadius) * ramp * w;
                // Each ring is offset by 0.45 rad of phase, so the sway travels along the tail
                // instead of moving it rigidly.
                disp += right * (amp * Mathf.Sin(_time * _cfg.thrashHz * Mathf.PI * 2f + i * 0.45f));
            }

            // Struggle tear: a single sideways rock over tearSeconds.
            if (_tearTimer >= 0f && i <= _tearStump && i > _tearStump - TearRings)
            {
                float w = 1f - (_tearStump - i) / (float)TearRings;
                // A half sine rises and falls once over tearSeconds, giving a single rock that
                // ends at zero.
                float k = Mathf.Sin(Mathf.PI * Mathf.Clamp01(_tearTimer / Mathf.Max(0.001f, _cfg.tearSeconds)));
                disp += right * (Mathf.Min(_cfg.tearAmplitude * _bodyRadius / 1.6f, clampDisp) * k * w);
            }

            // Under: sinks the body (stronger toward the head), pitches the
            // first nine rings and rolls the body toward the tail.
            if (_under01 > 0f)
            {
                float kRal = i / (float)Mathf.Max(1, _rings - 1);
                // Smoothstep of the under progress makes the sink and roll start and finish
                // gently.
                float e = _under01 * _under01 * (3f - 2f * _under01);
                disp += Vector3.down * (_cfg.underSinkMeters * _bodyRadius / 1.6f * e * (1f - 0.5f * kRal));
                if (i < 9)
                {
                    float e0 = 1f - i / 9f;
                    Quaternion rot = Quaternion.AngleAxis(_cfg.underPitchDeg * e * e0, right);
                    fwd = rot * fwd;
                    up = rot * up;
                }
                // The roll reaches 180 degrees at the tail when fully under, so the rear turns
                // belly-up.
                rollDeg += 180f * e * kRal;
            }

            if (rollDeg != 0f)
            {
                // fwd never rolls; up/right bank around it.
                Quaternion bank = Quaternion.AngleAxis(rollDeg, fwd);
                up = bank * up;
                right = bank * right;
            }
            // Re-orthonormalise the FINAL frame.
            right = Vector3.Cross(up, fwd).normalized;
            up = Vector3.Cross(fwd, right).normalized;

            center += disp;

            float mag = disp.magnitude;
            if (mag > _peakThisFrame) _peakThisFrame = mag;
        }

        /// <summary>Apply the same overlay to the head frame (as ring 0).</summary>
        public void ApplyHead(ref Vector3 center, ref Vector3 fwd, ref Vector3 up, ref Vector3 right)
        {
            // The head frame is treated as ring 0, so the coil never moves it and the flinch and
            // lunge act on it at full strength.
            Apply(0, _rings, ref center, ref fwd, ref up, ref right);
        }

        /// <summary>How much of the rest-spline undulation survives at this
        /// ring — the lunge and coil layers damp it where they act.</summary>
        public float UndulationScale(int i)
        {
            float s = 1f;
            if (i < 9) s *= 1f - _lunge01;
            // UndulationScale reads only the lunge and coil amounts.
            if (i >= CoilStartRing && i <= CoilEndRing) s *= 1f - _coil01;
            return s;
        }
    }
}
