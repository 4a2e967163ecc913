/*
 * Moves the local player hero through a region, either by simulating it directly on the
 * CharacterController or, when the shared realm grants input authority, by feeding fixed steps
 * into a MovementPrediction and showing the predicted motor state. In the local path, Update
 * builds an InputFrame from keys and mouse and then runs vehicles, water detection, swimming,
 * gliding, or walking and jumping, in that order. In the networked path, TickInputAuthority steps
 * and sends input, ReceiveMovement reconciles server acks, and PresentMovement copies the
 * predicted body back onto the hero and its pose fields. Start must finish and set Ready before
 * Update, LateUpdate and several public calls do anything. Fields such as verticalSpeed,
 * airVelocity, airborne, swimming and Gliding are written by both paths, and LateUpdate reads them
 * to drive breath.
 */
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.SceneManagement;
using MeldeMex.LorbeVia.RegionV7.NetworkV5;
using MeldeMex.LorbeVia.RegionV7.RealmV1;
namespace MeldeMex.LorbeVia.RegionV7
{
    /// <summary>
    /// An execution order of 150 makes this component's Update and LateUpdate run after components
    /// left at the default order of 0.
    /// </summary>
    [DefaultExecutionOrder(150)]
    public sealed class TravelControls : MonoBehaviour
    {
        /// <summary>
        /// This is a mask for layer 29 only. Start also puts the nordic and third subject figures
        /// on layer 29, which is why the glide box cast has to skip the hero's own children.
        /// </summary>
        private const int INTERACTABLE_LAYER = 1 << 29;
        /// <summary>
        /// Seconds the "Land" state is held after a glide ends on the ground. An ordinary landing
        /// in Update uses 0.12 instead.
        /// </summary>
        private const float LAND_DURATION = 0.15f;
        /// <summary>
        /// The setter is private. In the networked path it is set from the predicted mode, and in
        /// the local path only through OpenGlider and CloseGlider.
        /// </summary>
        public bool Gliding { get; private set; }
        /// <summary>
        /// Adds the vertical speed back onto the planar air velocity. For example, airVelocity
        /// (4,0,0) with verticalSpeed -2.6 gives (4,-2.6,0).
        /// </summary>
        public Vector3 GlideVelocity { get { return airVelocity + Vector3.up * verticalSpeed; } }
        public GliderPose gliderPose;
        /// <summary>
        /// Called once from Start, after the subjects exist, so GliderPose can initialize against a
        /// ready controller.
        /// </summary>
        private void InitializeGlider()
        {
            gliderPose = gameObject.AddComponent<GliderPose>();
            gliderPose.Initialize(this);
        }
        /// <summary>
        /// Returns at once when not gliding, so Teleport, Die, swimming and vehicle handling can
        /// call it without checking. Equipment then runs again so the weapon is shown again.
        /// </summary>
        public void CloseGlider()
        {
            if (!Gliding) return;
            Gliding = false;
            Equipment();
        }
        /// <summary>
        /// Returns false and leaves all state unchanged when dead, swimming, in an active vehicle,
        /// busy in combat, when the glider pose is unavailable, or when there is no headroom.
        /// </summary>
        private bool OpenGlider()
        {
            var combat = MeldeMex.LorbeVia.RegionV7.CombatV1.StudyCombat.Current;
            if (dead || swimming || (vehicles && vehicles.Active) || (combat && combat.Busy)) return false;
            if (!gliderPose || !gliderPose.Available)
            {
                if (hud) hud.Notify("The glider model is not ready");
                return false;
            }
            // Sweeps a 0.35 m sphere upward from 1.1 m above the hero's origin for 1.15 m against
            // layer 29, ignoring triggers. Any hit means there is no room for the canopy.
            if (Physics.SphereCast(hero.position + Vector3.up * 1.1f, 0.35f, Vector3.up, out _, 1.15f,
                INTERACTABLE_LAYER, QueryTriggerInteraction.Ignore))
            {
                if (hud) hud.Notify("Not enough room to open the glider");
                return false;
            }
            Gliding = true;
            airborne = true;
            waterLeap = false;
            landUntil = 0f;
            // Limits an existing fall to 6 m/s downward so opening mid-fall does not keep a steep
            // plunge. For example, -15 becomes -6, while +3 is kept.
            verticalSpeed = Mathf.Max(verticalSpeed, -6f);
            // Gives the glider at least 4 m/s of headway along the facing direction when it opens
            // at low horizontal speed.
            if (airVelocity.magnitude < 4f) airVelocity = hero.forward * 4f;
            // Combat is told to stop auto-attacking, drop any cast and reset ability motion, so no
            // attack keeps running while gliding.
            if (combat)
            {
                combat.autoAttack = false;
                combat.CancelCast("Gliding");
                combat.ResetAbilityMotion();
            }
            // Gliding is already true here, so Equipment hides the weapon.
            Equipment();
            return true;
        }
        /// <summary>
        /// Returns true when it handled this frame's movement, which makes Update skip walking
        /// physics. It returns false when the glider is closed or gets closed by death or touching
        /// the ground.
        /// </summary>
        private bool TickGlider(InputFrame input, bool grounded, float dt)
        {
            if (dead || grounded)
            {
                CloseGlider();
                return false;
            }
            // Jump toggles the glider. During a water leap it only counts once the hero is at
            // least 0.2 m above the local surface, so the jump that starts a leap from water does
            // not also open the glider.
            if (input.jump && (!waterLeap || hero.position.y >= WaterAt(hero.position) + 0.2f))
            {
                if (Gliding) CloseGlider();
                else OpenGlider();
            }
            if (!Gliding) return false;

            // Backward input scales speed by 0.62 and forward input by 1.16. With glideSpeed 10
            // the target is 6.2, 11.6 or 10 m/s.
            float targetSpeed = glideSpeed * (input.forward < -0.1f ? 0.62f : input.forward > 0.1f ? 1.16f : 1f);
            // Strafe adds only 0.45 of the right vector before normalizing, so it bends the
            // heading instead of sliding sideways, and the magnitude stays at targetSpeed.
            Vector3 targetVelocity = (hero.forward + hero.right * input.strafe * 0.45f).normalized * targetSpeed;
            // Horizontal velocity changes by at most 14 m/s per second toward the target.
            airVelocity = Vector3.MoveTowards(airVelocity, targetVelocity, 14f * dt);
            // Upward speed left over from a jump is worn down by full gravity and stops at zero.
            // After that, descent eases toward -glideDescent at 18 m/s². For example, from 7.95
            // with gravity 19.3 it reaches zero in about 0.41 s.
            if (verticalSpeed > 0f) verticalSpeed = Mathf.Max(0f, verticalSpeed - gravity * dt);
            else verticalSpeed = Mathf.MoveTowards(verticalSpeed, -glideDescent, 18f * dt);
            Vector3 delta = (airVelocity + Vector3.up * verticalSpeed) * dt;
            // The box sits 2.12 m up and 0.35 m ahead, with half extents 2.1 × 0.16 × 0.85,
            // roughly the canopy. It is swept along this frame's displacement plus a 0.16 m
            // margin.
            RaycastHit[] hits = Physics.BoxCastAll(hero.position + Vector3.up * 2.12f + hero.forward * 0.35f,
                new Vector3(2.1f, 0.16f, 0.85f), delta.normalized, hero.rotation,
                delta.magnitude + 0.16f, INTERACTABLE_LAYER, QueryTriggerInteraction.Ignore);
            foreach (var hit in hits)
            {
                // Hits on the hero's own hierarchy are ignored, because the subject figures are
                // also on layer 29.
                if (!hit.collider || hit.transform.IsChildOf(hero)) continue;
                CloseGlider();
                break;
            }
            // The move is still applied after a canopy hit closes the glider above, and the method
            // still returns true, so walking physics does not also move the hero this frame.
            var flags = body.Move(delta);
            // Any side, floor or ceiling contact from the move ends the glide.
            if ((flags & (CollisionFlags.Sides | CollisionFlags.CollidedBelow | CollisionFlags.CollidedAbove)) != 0)
            {
                CloseGlider();
                if ((flags & CollisionFlags.CollidedBelow) != 0)
                {
                    // -2 keeps the CharacterController pressed into the ground so isGrounded stays
                    // true on the next frame, and Land plays for LAND_DURATION.
                    airborne = false;
                    verticalSpeed = -2f;
                    airVelocity = Vector3.zero;
                    landUntil = Time.time + LAND_DURATION;
                    SetState("Land");
                }
                else if ((flags & CollisionFlags.CollidedAbove) != 0)
                {
                    // A ceiling contact removes any upward speed but keeps a descent.
                    verticalSpeed = Mathf.Min(0f, verticalSpeed);
                }
            }
            else
            {
                // With no collision the animation state is "Fall" while gliding.
                SetState("Fall");
            }
            // Falling below y = -30 sends the hero back to the spawn point captured in Start.
            if (hero.position.y < -30f) Teleport(spawn);
            return true;
        }
        public bool FreeSwimming { get { return freeSwim; } }
        /// <summary>
        /// Returns the flat waterLevel unless the weather's ocean exists and is Ready, in which
        /// case the ocean's height at that position is added on top.
        /// </summary>
        public float WaterAt(Vector3 position)
        {
            var weather = MeldeMex.LorbeVia.RegionV7.LightingV1.WeatherEvents.Current;
            if (!weather || !weather.study || !weather.study.ocean || !weather.study.ocean.Ready) return waterLevel;
            return waterLevel + weather.study.ocean.Height(position);
        }
        /// <summary>
        /// Two modes share this method. Free swim moves along the full 3D direction. Surface swim
        /// moves only horizontally and keeps the origin near one metre below the sampled surface.
        /// Both sample the surface at the position being moved toward.
        /// </summary>
        private void SwimMove(Vector3 direction, float dt)
        {
            // desired is already a displacement, multiplied by dt, because the surface branch
            // passes it straight to Move.
            Vector3 desired = Vector3.ProjectOnPlane(direction, Vector3.up) * swimSpeed * SharedMovementScale * dt;
            Vector3 sample = hero.position + desired;
            float sampledSurface = WaterAt(sample);
            if (freeSwim)
            {
                body.Move(((dead ? Vector3.zero : direction) * swimSpeed * SharedMovementScale) * dt);
            }
            else
            {
                float waterLine = sampledSurface - 1f;
                // Adds the surface's rise or fall since the last call so the hero rides waves. It
                // is zero on the first call after haveSurface is cleared, so a reset does not
                // cause a jump.
                float surfaceSpeed = haveSurface ? sampledSurface - previousSurface : 0f;
                float idealY = hero.position.y + surfaceSpeed;
                // Follow the surface with damping rather than a visible snap.
                float vertical = (waterLine - idealY) * (1f - Mathf.Exp(-10f * dt));
                body.Move(((dead ? Vector3.zero : desired) + Vector3.up * (surfaceSpeed + vertical)));
            }
            // The origin is never allowed above surface minus one metre. Reaching that line also
            // ends free swim.
            if (hero.position.y > sampledSurface - 1f)
            {
                body.Move(Vector3.down * (hero.position.y - (sampledSurface - 1f)));
                freeSwim = false;
            }
            // Remembers this sample so the next call can compute the surface's motion.
            previousSurface = sampledSurface;
            haveSurface = true;
        }
        /// <summary>
        /// Errors up to 2 m (sqrMagnitude 4) are applied by moving the transform directly. Larger
        /// errors, death, or a disabled controller go through Teleport, which also resets motion
        /// state.
        /// </summary>
        public void CorrectNetworkPosition(Vector3 point)
        {
            if (!Ready || !body || !hero) return;
            Vector3 error = point - hero.position;
            if (dead || error.sqrMagnitude > 4f || !body.enabled) { Teleport(point); return; }
            // The controller is disabled while the transform is written, so the
            // CharacterController does not hold the old position.
            body.enabled = false; hero.position = point; body.enabled = true;
            // Syncs transforms so physics queries later this frame see the corrected position.
            Physics.SyncTransforms();
        }
        public bool InputAuthority
        {
            get
            {
                // True only when a shared realm exists and reports input authority.
                // TickInputAuthority uses it to choose between the networked path and the local
                // simulation.
                return SaltrockRealm.Shared && SaltrockRealm.Shared.InputAuthority;
            }
        }
        /// <summary>
        /// Input is stepped only when the prediction is ready, no arrival is loading, and no epoch
        /// change is awaited.
        /// </summary>
        public bool MovementReady { get { return (prediction?.Ready ?? false) && !movementLoading && awaitingEpoch == 0; } }
        public int MovementEpoch { get { return prediction?.Epoch ?? 0; } }
        public int MovementSequence { get { return prediction?.Sequence ?? 0; } }
        public int MovementAck { get { return prediction?.Acknowledged ?? 0; } }
        public int MovementPending { get { return prediction?.Pending ?? 0; } }
        public double MovementCorrection { get { return prediction?.LastCorrection ?? 0; } }
        /// <summary>
        /// Records the current epoch so that ReceiveMovement ignores every ack with an epoch at or
        /// below it until a newer one arrives. When the prediction is not ready, awaitingEpoch is
        /// left as it is.
        /// </summary>
        public void WaitForMovementEpoch()
        {
            // Hold input until the server rebases the motor after crossing realms.
            if (prediction?.Ready ?? false) awaitingEpoch = prediction.Epoch;
            inputBudget = 0;
            inputJump = false;
        }
        /// <summary>
        /// Handles a server ack. Small changes reconcile in place, while far jumps into a new epoch
        /// are handed to PrepareMovementArrival so the motor is never evaluated on terrain that has
        /// not loaded.
        /// </summary>
        public void ReceiveMovement(RealmMovementAck ack)
        {
            // Stale or empty acks, and any ack that does not pass the epoch being waited for, are
            // dropped here.
            if (!Ready || !InputAuthority || ack?.state?.body == null || ack.epoch <= awaitingEpoch) return;
            // The predictor is created on the first accepted ack and bound to the hero's world.
            if (prediction == null) prediction = new MovementPrediction(new UnityMotionWorld(hero));
            // While an arrival is loading, acks are dropped. The coroutine reads the newest
            // snapshot itself.
            if (movementLoading) return;
            RealmMotorBody b = ack.state.body;
            Vector3 point = new Vector3((float)b.x, (float)b.y, (float)b.z);
            if (!prediction.Ready || (ack.epoch > prediction.Epoch && Vector3.Distance(hero.position, point) > 32f))
            {
                // Never evaluate a motor between realms while standing on obsolete terrain.
                movementLoading = true;
                // Bumping the id makes any older arrival coroutine stop at its id check.
                // EndInputAuthority bumps it too.
                int id = ++movementLoadId;
                StartCoroutine(PrepareMovementArrival(id, ack));
                return;
            }
            // Captures the predicted position before Receive so the visual correction can be
            // measured afterwards.
            Vector3 previous = prediction.State == null ? point : UnityMotionWorld.V(TravelMotor.Position(prediction.State.body));
            // Receive returns false when no rebase happened, and then there is nothing to present.
            bool reset = prediction.Receive(ack, MovementAuthority);
            if (!reset) return;
            awaitingEpoch = 0;
            // A hard reset adopts the server's yaw, drops buffered input, clears the visual
            // offset, and snaps the camera after presenting.
            if (prediction.ResetOnLastAck)
            {
                inputYaw = (float)b.yaw;
                inputBudget = 0;
                inputJump = false;
                correctionOffset = Vector3.zero;
            }
            else
            {
                // Present small reconciliation as a spring instead of snapping the camera.
                Vector3 difference = previous - UnityMotionWorld.V(TravelMotor.Position(prediction.State.body));
                // For example, a predicted position 0.5 m ahead adds 0.5 m to the offset, which is
                // capped at 1 m. A gap of 2 m or more drops the offset and shows the snap.
                if (difference.magnitude < 2f) correctionOffset = Vector3.ClampMagnitude(correctionOffset + difference, 1f);
                else correctionOffset = Vector3.zero;
            }
            PresentMovement();
            if (prediction.ResetOnLastAck && cameraControl) cameraControl.SnapToTarget();
        }
        /// <summary>
        /// Repeats until the newest server position lies within 32 m of the point whose terrain was
        /// just prepared, then rebases onto that ack and releases input.
        /// </summary>
        private IEnumerator PrepareMovementArrival(int id, RealmMovementAck first)
        {
            RealmMovementAck ack = first;
            while (true)
            {
                RealmMotorBody b = ack.state.body;
                Vector3 at = new Vector3((float)b.x, (float)b.y, (float)b.z);
                yield return world.PrepareAt(at);
                // A newer load id or lost authority ends this coroutine without touching
                // prediction state.
                if (id != movementLoadId || !InputAuthority) yield break;
                // Realm travel may finish while terrain is loading. If so, never rebase onto
                // the source-realm point captured for the original asynchronous request.
                var latest = SaltrockRealm.Shared.snapshot?.movement;
                if (latest?.state?.body != null) ack = latest;
                RealmMotorBody settled = ack.state.body;
                // If the latest position moved more than 32 m during loading, the loop prepares
                // terrain at the new point.
                if (Vector3.Distance(at, new Vector3((float)settled.x, (float)settled.y, (float)settled.z)) <= 32f) break;
            }
            // Clear comes before Receive so the rebase starts from the ack and not from predicted
            // state left over from the previous realm.
            prediction.Clear();
            prediction.Receive(ack, MovementAuthority);
            inputYaw = (float)ack.state.body.yaw;
            inputBudget = 0;
            inputJump = false;
            awaitingEpoch = 0;
            correctionOffset = Vector3.zero;
            // The loading flag is released only after yaw, input and offset have been reset, so
            // MovementReady becomes true with clean state.
            movementLoading = false;
            PresentMovement();
            if (cameraControl) cameraControl.SnapToTarget();
        }
        /// <summary>
        /// Builds the rules the predictor applies at time at, which is in the same units as
        /// travel.start and travel.end.
        /// </summary>
        private MotionAuthority MovementAuthority(double at)
        {
            var realm = SaltrockRealm.Shared;
            var player = realm.Self;
            var combat = MeldeMex.LorbeVia.RegionV7.CombatV1.StudyCombat.Current;
            var authority = new MotionAuthority
            {
                alive = player.hp > 0 && !realm.InHelvegr,
                mounted = player.mounted,
                mountDazed = player.mountDazed,
                speedScale = Math.Clamp(player.movementScale, 0f, 4f),
                canGlide = player.hp > 0 && !realm.InHelvegr && !player.mounted &&
                           string.IsNullOrEmpty(player.vehicle) && player.travel == null &&
                           (!combat || combat.casting == null),
                dryInterior = p => MineInteriorRegion.IsDry(UnityMotionWorld.V(p)),
                surfaceAt = p =>
                {
                    var weather = MeldeMex.LorbeVia.RegionV7.LightingV1.WeatherEvents.Current?.study?.ocean;
                    Vector3 net = UnityMotionWorld.V(p);
                    // Without a ready ocean or a realm environment, the predictor falls back to
                    // the same WaterAt used by the local path.
                    if (!weather || !weather.Ready || realm.Environment == null) return WaterAt(net);
                    return MovementWater.Height(realm.Environment, p, at, weather.Depth(net), weather.OceanExposure(net));
                }
            };
            // A vehicle fixes the pose to the player's reported coordinates.
            if (!string.IsNullOrEmpty(player.vehicle)) authority.boatPose = new RealmMotorBody { x = player.x, y = player.y, z = player.z, yaw = player.yaw };
            bool scripted = realm.InHelvegr || player.travel != null;
            if (scripted)
            {
                // These motions have their own serialized transform. Do not allow a
                // keyboard request to rebase or simulate gravity during that owner.
                authority.scriptedPose = new RealmMotorBody { x = player.x, y = player.y, z = player.z, yaw = player.yaw };
                var travel = player.travel;
                if (travel?.origin != null && travel.destination != null && travel.end > travel.start)
                {
                    // For example, start 10, end 12 and at 11 give a fraction of 0.5, so x, y and
                    // z sit halfway. Times outside the range clamp to the origin or destination.
                    double fraction = Math.Clamp((at - travel.start) / (travel.end - travel.start), 0, 1);
                    authority.scriptedPose.x = travel.origin.x + (travel.destination.x - travel.origin.x) * fraction;
                    // mjolnir-leap adds a sine arc of up to 3 m, reaching 3 at the midpoint and 0
                    // at both ends.
                    authority.scriptedPose.y = travel.origin.y + (travel.destination.y - travel.origin.y) * fraction +
                        (travel.ability == "mjolnir-leap" ? Math.Sin(fraction * Math.PI) * 3 : 0);
                    authority.scriptedPose.z = travel.origin.z + (travel.destination.z - travel.origin.z) * fraction;
                }
            }
            return authority;
        }
        /// <summary>
        /// Returns true whenever authority is held, even while waiting to become ready, so Update
        /// skips the local simulation. Losing authority tears the prediction down once.
        /// </summary>
        private bool TickInputAuthority(InputFrame input, float dt)
        {
            if (!InputAuthority)
            {
                if (prediction != null) EndInputAuthority();
                return false;
            }
            if (!MovementReady) return true;
            // Vehicles tick here too. While approaching, the yaw follows the hero's current
            // heading.
            if (vehicles) { vehicles.Tick(input, dt); vehicles.Approach(ref input, dt); if (vehicles.mode == TravelVehicles.Mode.Approaching) inputYaw = hero.eulerAngles.y; }
            if (!dead)
            {
                // Holding right mouse aims the body at the camera yaw; otherwise turn keys rotate it.
                if (input.rightMouse) inputYaw = cameraControl.yaw;
                else inputYaw += input.turn * 180f * dt;
            }
            // A jump press is latched on its rising edge and kept until one prediction step uses
            // it.
            inputJump |= input.jump && !previousInputJump;
            previousInputJump = input.jump;
            // Real time builds up in steps of 0.02 s, capped at 0.10 s, so one frame runs at most
            // five steps. A 0.035 s frame runs one step and carries 0.015 s.
            inputBudget = Math.Min(0.10, inputBudget + dt);
            Vector2 movement = Movement(input);
            while (inputBudget >= 0.02)
            {
                var move = new RealmMoveInput
                {
                    forward = movement.y, strafe = movement.x, yaw = (inputYaw % 360 + 360) % 360,
                    vertical = input.vertical, pitch = input.rightMouse ? Math.Clamp(cameraControl.pitch, -89f, 89f) : 0,
                    jump = inputJump, walk = input.walk
                };
                // A null prediction drops the rest of the budget for this frame.
                if (prediction.Predict(move, MovementAuthority) == null) { inputBudget = 0; break; }
                inputJump = false;
                inputBudget -= 0.02;
            }
            // The visual offset decays exponentially. At 60 fps it keeps about 79% per frame.
            correctionOffset *= Mathf.Exp(-14f * dt);
            PresentMovement();
            // Unacknowledged inputs are sent at most every 0.05 s of unscaled time.
            if (Time.unscaledTime >= nextInputSend)
            {
                nextInputSend = Time.unscaledTime + 0.05f;
                SaltrockRealm.Shared.SendMovement(prediction.Unacknowledged());
            }
            return true;
        }
        /// <summary>
        /// Writes the predicted state onto the hero and its movement fields. Visual offsets go on a
        /// separate child so the hero itself stays at the exact predicted position.
        /// </summary>
        private void PresentMovement()
        {
            RealmMovementState state = prediction?.State;
            if (state == null || !hero) return;
            RealmMotorBody body = state.body;
            if (!movementVisual)
            {
                // Created on first use. The subjects and the canopy move under it, and the camera
                // follows it, so correctionOffset shifts only what is drawn.
                movementVisual = new GameObject("Online movement presentation").transform;
                movementVisual.SetParent(hero, false);
                foreach (var subject in subjects) subject.transform.SetParent(movementVisual, false);
                if (gliderPose && gliderPose.Canopy) gliderPose.Canopy.SetParent(movementVisual, false);
                cameraControl.target = movementVisual;
            }
            bool vehicleMode = state.mode == "boat";
            bool mountMode = state.mode == "mount";
            // In boat mode the hero transform is left alone.
            if (!vehicleMode)
            {
                // The controller's enabled state is saved, turned off for the direct write, then
                // restored as it was.
                bool enabled = this.body.enabled; this.body.enabled = false;
                hero.SetPositionAndRotation(new Vector3((float)body.x, (float)body.y, (float)body.z), Quaternion.Euler(0, (float)body.yaw, 0));
                this.body.enabled = enabled;
            }
            // No correction offset is shown while mounted or rowing.
            movementVisual.position = hero.position + ((vehicleMode || mountMode) ? Vector3.zero : correctionOffset);
            verticalSpeed = (float)body.vy;
            airborne = body.airborne;
            airVelocity = new Vector3((float)body.vx, 0, (float)body.vz);
            waterLeap = state.waterLeap;
            surfaceJumpArmed = state.surfaceArmed;
            freeSwim = state.freeSwim;
            haveSurface = state.hasSurface;
            previousSurface = (float)state.previousSurface;
            swimPitch = (float)state.swimPitch;
            bool swimmingNow = state.mode == "swim";
            bool glidingNow = state.mode == "glide";
            // Switching into or out of swimming or gliding restarts the pose timer and refreshes
            // equipment.
            if (swimming != swimmingNow || Gliding != glidingNow)
            {
                swimming = swimmingNow; Gliding = glidingNow;
                poseAge = 0; lastSwimPose = "";
                Equipment();
            }
            if (mountMode)
            {
                // Mounted and rowing write the state field directly without SetState, so subject
                // animations are not changed here.
                this.state = "Mounted";
                vehicles?.PresentInputMount(state.motion);
                return;
            }
            if (vehicleMode)
            {
                this.state = "Rowing";
                return;
            }
            else SetState(dead ? "Death" : state.motion);
            if (swimming)
            {
                // Same lean and head settling as the local swim branch in Update, using the
                // server's pitch.
                if (lastSwimPose != this.state) { lastSwimPose = this.state; poseAge = 0; }
                poseAge += Time.deltaTime;
                // Every active subject leans to the server's swim pitch.
                foreach (var subject in subjects) if (subject.gameObject.activeSelf)
                {
                    subject.transform.localRotation = Quaternion.Euler(swimPitch, 0, 0);
                    Transform head = Head(subject);
                    if (head && !dead && poseAge < 0.70f)
                    {
                        float desired = 1.18f - subject.transform.InverseTransformPoint(head.position).y;
                        subject.transform.localPosition = Vector3.MoveTowards(subject.transform.localPosition, Vector3.up * desired, 2f * Time.deltaTime);
                    }
                }
            }
            else foreach (var subject in subjects)
            {
                subject.transform.localRotation = Quaternion.identity;
                subject.transform.localPosition = Vector3.MoveTowards(subject.transform.localPosition, Vector3.zero, 4f * Time.deltaTime);
            }
        }
        /// <summary>
        /// Cancels any arrival coroutine through the id and resets input state. If the presentation
        /// transform exists, the figures, canopy and camera go back to the hero and it is
        /// destroyed.
        /// </summary>
        public void EndInputAuthority()
        {
            ++movementLoadId;
            movementLoading = false;
            prediction = null;
            inputBudget = 0; inputJump = previousInputJump = false; awaitingEpoch = 0; correctionOffset = Vector3.zero;
            if (movementVisual)
            {
                foreach (var subject in subjects) if (subject) subject.transform.SetParent(hero, false);
                if (gliderPose && gliderPose.Canopy) gliderPose.Canopy.SetParent(hero, false);
                if (cameraControl) cameraControl.target = hero;
                Destroy(movementVisual.gameObject); movementVisual = null;
            }
        }
        public float glideSpeed = 10f;
        public float glideDescent = 2.6f;
        public bool armor = true;
        public bool belt = true;
        public bool weapon = true;
        public float waterLevel = 0f;
        public float verticalSpeed = 0f;
        private bool waterLeap;
        public TravelBreath breath;
        public TravelEnvironment underwaterView;
        public TravelVehicles vehicles;
        public bool submerged;
        public float swimPitch;
        private bool freeSwim;
        private float poseAge;
        private string lastSwimPose = "";
        private float previousSurface;
        private bool haveSurface;
        /// <summary>
        /// Returns 1 outside a shared world. Otherwise the player's scale is clamped to 0.05–3, so
        /// 5 becomes 3.
        /// </summary>
        public float SharedMovementScale
        {
            get
            {
                if (!SaltrockRealm.Shared || !SaltrockRealm.Shared.SharedWorld) return 1f;
                return Mathf.Clamp(SaltrockRealm.Shared.Self.movementScale, 0.05f, 3f);
            }
        }
        public bool Ready { get; private set; }
        public bool WaterLeap { get { return waterLeap; } }
        /// <summary>
        /// The previous setting is kept so OnDestroy can restore it.
        /// </summary>
        private void Awake()
        {
            oldBackground = Application.runInBackground;
            // Entering a realm scene can transiently defocus the player window.
            Application.runInBackground = true;
        }
        private void OnDestroy()
        {
            Application.runInBackground = oldBackground;
        }
        public Transform Hero { get { return hero; } }
        /// <summary>
        /// Reads the controller's grounding in the local path and the predicted body's flag in the
        /// networked path.
        /// </summary>
        public bool Grounded
        {
            get
            {
                if (!InputAuthority || prediction?.State == null) return body && body.isGrounded;
                return prediction.State.body.grounded;
            }
        }
        /// <summary>
        /// When set, Update uses the injected frame instead of reading devices.
        /// </summary>
        public bool testInput;
        /// <summary>
        /// Blocks jump and upward input until both are released, then clears itself.
        /// </summary>
        public bool suppressJumpUntilRelease;
        public InputFrame injected;
        [Serializable]
        public struct InputFrame
        {
            /// <summary>
            /// Each axis is a key pair giving -1, 0 or 1.
            /// </summary>
            public float forward, turn, strafe, vertical;
            public bool rightMouse, bothMouse, jump, walk;
        }
        public RegionWorld world;
        public NewVikingSubject classicPrefab, nordicPrefab, thirdPrefab;
        public NewVikingSubject[] subjects;
        public TravelCamera cameraControl;
        public TravelHud hud;
        public bool third, dead;
        public bool swimming, walking;
        public string state = "Idle";
        public float walkSpeed = 1.6f, runSpeed = 4.2f, swimSpeed = 2.2f, jumpSpeed = 7.95f, gravity = 19.3f;
        private CharacterController body;
        private Transform hero;
        private Canvas[] legacy;
        private Vector3 spawn, airVelocity;
        private bool airborne;
        private float landUntil;
        public float surfaceJumpSpeed = 7.95f;
        private bool surfaceJumpArmed = true, oldBackground;
        /// <summary>
        /// Null means the local simulation path is in use.
        /// </summary>
        private MovementPrediction prediction;
        /// <summary>
        /// Seconds of input time not yet stepped. It is a double so the 0.02 subtraction stays
        /// exact enough.
        /// </summary>
        private double inputBudget;
        private float inputYaw, nextInputSend;
        private bool inputJump, previousInputJump;
        private bool movementLoading;
        /// <summary>
        /// movementLoadId is a generation counter for arrival coroutines. awaitingEpoch 0 means no
        /// epoch is being waited for.
        /// </summary>
        private int movementLoadId, awaitingEpoch;
        private Transform movementVisual;
        private Vector3 correctionOffset;
        /// <summary>
        /// Waits for the world, then takes over its player. It disables that player, its renderers,
        /// mobs and legacy canvases, sizes the controller, and builds the three subjects and the
        /// helpers before setting Ready.
        /// </summary>
        private IEnumerator Start()
        {
            while (!world.Ready) yield return null;
            hero = world.player.transform; body = hero.GetComponent<CharacterController>(); spawn = hero.position;
            world.player.enabled = false; world.player.ClearTarget();
            // Only renderers that already exist are hidden. The subjects are instantiated
            // afterwards and stay visible.
            foreach (var r in hero.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
            if (world.player.animator) world.player.animator.enabled = false;
            foreach (var m in UnityEngine.Object.FindObjectsByType<ExplorationMob>(FindObjectsInactive.Include, FindObjectsSortMode.None)) m.gameObject.SetActive(false);
            var oldHud = hero.GetComponent<ArenaHud>(); if (oldHud) oldHud.enabled = false;
            legacy = UnityEngine.Object.FindObjectsByType<Canvas>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            foreach (var c in legacy) c.enabled = false;
            // A 1.84 m capsule centred at 0.93 puts its bottom just above the origin.
            body.height = 1.84f;
            body.center = new Vector3(0, 0.93f, 0);
            body.radius = 0.28f;
            body.stepOffset = 0.32f;
            body.slopeLimit = 48f;
            subjects = new[] { UnityEngine.Object.Instantiate(classicPrefab), UnityEngine.Object.Instantiate(nordicPrefab), UnityEngine.Object.Instantiate(thirdPrefab) };
            for (int i = 0; i < subjects.Length; i++)
            {
                subjects[i].transform.SetParent(hero, false);
                // The classic figure goes on layer 30 and the others on layer 29, the same layer
                // INTERACTABLE_LAYER casts against.
                foreach (var t in subjects[i].GetComponentsInChildren<Transform>(true)) t.gameObject.layer = i == 0 ? 30 : 29;
            }
            // Shows the nordic figure. Ready is still false, so no state is pushed yet.
            SelectThird(false);
            Equipment();
            var heroCamera = world.player.cameraTransform.GetComponent<ExplorerCamera>(); cameraControl = heroCamera.gameObject.AddComponent<TravelCamera>();
            cameraControl.Initialize(hero, world, heroCamera);
            world.SetSplit(false);
            // The old HUD and the canvases are disabled again after the camera and split setup.
            if (oldHud) oldHud.enabled = false;
            foreach (var c in legacy) c.enabled = false;
            breath = gameObject.AddComponent<TravelBreath>(); breath.Initialize(this);
            underwaterView = gameObject.AddComponent<TravelEnvironment>(); underwaterView.Initialize(this);
            vehicles = GetComponent<TravelVehicles>(); if (vehicles) vehicles.Initialize(this);
            InitializeGlider();
            if (hud) hud.Initialize(this);
            Ready = true;
            if (vehicles) vehicles.RestoreSavedBoat();
            // Attach only after local control is ready.
            gameObject.AddComponent<RegionGodMode>().Initialize(this);
            Debug.Log("TRAVEL_CONTROLS_READY");
        }
        /// <summary>
        /// Stores the flag even when subjects are missing or a vehicle is active. The classic
        /// figure is always hidden, and once Ready the newly shown figure snaps to the current
        /// state with no blend.
        /// </summary>
        public void SelectThird(bool value)
        {
            third = value;
            if (subjects == null || (vehicles && vehicles.Active)) return;
            subjects[0].gameObject.SetActive(false);
            subjects[1].gameObject.SetActive(!value);
            subjects[2].gameObject.SetActive(value);
            if (Ready) subjects[value ? 2 : 1].SetState(state, 0, true);
        }
        /// <summary>
        /// Applies armor, belt and weapon to each subject. The weapon is shown only when neither
        /// swimming nor gliding.
        /// </summary>
        public void Equipment() { if (subjects == null) return; foreach (var s in subjects) {
            s.SetEquipment(armor, false, weapon && !swimming && !Gliding);
            var equipment = s.GetComponent<NewVikingEquipment>(); equipment.beltEquipped = belt; equipment.Apply(); }
            if (vehicles) vehicles.RefreshEquipment(); }
        public void SetSplit(bool split)
        {
            world.SetSplit(split);
            // Legacy canvases are disabled again after each split change.
            foreach (var c in legacy) if (c) c.enabled = false;
            if (hud) hud.Show();
        }
        /// <summary>
        /// Resets all motion state and clears death. Free swim starts if the target is more than
        /// 1.3 m below the surface, and haveSurface is cleared so SwimMove does not read a false
        /// surface delta.
        /// </summary>
        public void Teleport(Vector3 p) { CloseGlider(); body.enabled = false; hero.position = p; body.enabled = true; verticalSpeed = 0; airborne = false; airVelocity = Vector3.zero; waterLeap = false; surfaceJumpArmed = true; dead = false; landUntil = 0; freeSwim = p.y < WaterAt(p) - 1.3f; haveSurface = false; poseAge = 0; Physics.SyncTransforms(); if (cameraControl) cameraControl.SnapToTarget(); }
        /// <summary>
        /// Shifts the hero by the lift's delta with the controller off, so the move ignores
        /// collision.
        /// </summary>
        public void CarryByQuarryLift(Vector3 delta)
        {
            if (!Ready || !body || !body.enabled || dead) return;
            body.enabled = false;
            hero.position += delta;
            body.enabled = true;
            // Preserve the CharacterController's downward grounded allowance while the
            // lift support remains active.
            verticalSpeed = -2f;
            airborne = false;
            airVelocity = Vector3.zero;
        }
        /// <summary>
        /// Leaves the glider and any vehicle before marking death, and sends a release frame so the
        /// camera lets go of pointer capture.
        /// </summary>
        public void Die() { CloseGlider(); if (vehicles) vehicles.ExitForDeathOrRevive(); dead = true; SetState("Death"); cameraControl.Consume(new TravelCamera.PointerFrame { release = true }); }
        /// <summary>
        /// Teleport to spawn clears death. Health is refilled to maximum while mana and level are
        /// kept.
        /// </summary>
        public void Revive() { if (vehicles) vehicles.ExitForDeathOrRevive(); Teleport(spawn); var p = world.player; p.ApplyServerVitals(p.MaxHealth, p.Mana, p.Level, p.MaxHealth); breath.ResetAir(); SetState("Idle"); }
        /// <summary>
        /// Does nothing for the same state. Only active subjects blend over 0.15 s, which is why
        /// SelectThird snaps a newly shown one.
        /// </summary>
        private void SetState(string s) { if (state == s) return; state = s; foreach (var subject in subjects) if (subject.gameObject.activeSelf) subject.SetState(s, 0.15f, false); }
        /// <summary>
        /// While right mouse is held, turn keys add to strafe, and holding both buttons forces full
        /// forward. The result is capped at unit length, so (1,1) becomes about (0.707,0.707).
        /// </summary>
        public static Vector2 Movement(InputFrame i)
        {
            return Vector2.ClampMagnitude(new Vector2(i.strafe + (i.rightMouse ? i.turn : 0), i.bothMouse ? 1f : i.forward), 1f);
        }
        private void Update()
        {
            if (!Ready) return;
            if (!dead)
            {
                var p = world.player;
                // Mana regenerates at 6 per second up to 100 while alive.
                p.ApplyServerVitals(p.Health, Mathf.Min(100, p.Mana + 6f * Time.deltaTime), p.Level, p.MaxHealth);
            }
            // The old HUD and canvases are disabled every frame.
            var hudOld = hero.GetComponent<ArenaHud>(); if (hudOld) hudOld.enabled = false;
            foreach (var c in legacy) if (c) c.enabled = false;
            if (!TravelHud.Typing)
            {
                if (Input.GetKeyDown(KeyCode.F6)) SelectThird(!third);
                if (Input.GetKeyDown(KeyCode.KeypadDivide)) walking = !walking;
            }
            // While typing, all input is zero.
            var input = testInput ? injected : TravelHud.Typing ? new InputFrame() : new InputFrame
            {
                forward = (Input.GetKey(KeyCode.W) ? 1 : 0) - (Input.GetKey(KeyCode.S) ? 1 : 0),
                turn = (Input.GetKey(KeyCode.D) ? 1 : 0) - (Input.GetKey(KeyCode.A) ? 1 : 0),
                strafe = (Input.GetKey(KeyCode.E) ? 1 : 0) - (Input.GetKey(KeyCode.Q) ? 1 : 0),
                vertical = (Input.GetKey(KeyCode.Space) ? 1 : 0) - (Input.GetKey(KeyCode.X) ? 1 : 0),
                rightMouse = cameraControl.RightHeld, bothMouse = cameraControl.BothHeld,
                jump = Input.GetKeyDown(KeyCode.Space),
                walk = walking
            };
            if (suppressJumpUntilRelease)
            {
                // The suppression ends only once both jump and upward input are released.
                if (!input.jump && input.vertical <= 0f) suppressJumpUntilRelease = false;
                input.jump = false;
                input.vertical = Mathf.Min(0f, input.vertical);
            }
            // In the networked path the local simulation below does not run.
            if (TickInputAuthority(input, Time.unscaledDeltaTime)) return;
            if (!dead)
            {
                // Holding right mouse aims the body at the camera yaw; otherwise turn keys rotate it.
                if (input.rightMouse) hero.rotation = Quaternion.Euler(0, cameraControl.yaw, 0);
                else hero.Rotate(0, input.turn * 180f * Time.deltaTime, 0);
            }
            // A vehicle that handles the frame ends gliding and skips everything else.
            if (vehicles && vehicles.Tick(input, UnityEngine.Time.deltaTime)) { CloseGlider(); return; }
            if (vehicles) vehicles.Approach(ref input, UnityEngine.Time.deltaTime);
            var movement = Movement(input);
            var forward = hero.forward * movement.y + hero.right * movement.x;
            float speed = (input.walk ? walkSpeed : runSpeed);
            // Moving backward uses 55% speed, so a run speed of 4.2 becomes 2.31.
            if (movement.y < 0f) speed *= 0.55f;
            speed *= SharedMovementScale;
            if (dead) { forward = Vector3.zero; input.jump = false; }
            float waterLine = WaterAt(hero.position);
            // Casts down from whichever is higher, 0.9 m above the hero or 0.2 m above the water,
            // to find the floor under the water.
            bool hit = Physics.Raycast(new Vector3(hero.position.x, Mathf.Max(hero.position.y + .9f, waterLine + .2f), hero.position.z),
                Vector3.down, out var floor, 1000f, INTERACTABLE_LAYER, QueryTriggerInteraction.Ignore);
            bool mineDry = MineInteriorRegion.IsDry(hero.position + Vector3.up * 0.6f);
            // Counts as water only over a floor more than 1.35 m below the surface, with the hero
            // at least 0.05 m below it, and never in dry mine interiors.
            bool water = !mineDry && hit && floor.point.y < waterLine - 1.35f && hero.position.y < waterLine - .05f;
            // Do not let dry mine interiors inherit underwater state.
            if (mineDry) waterLeap = false;
            // The surface jump is re-armed once upward input and jump are released.
            if (input.vertical <= .01f && !input.jump) surfaceJumpArmed = true;
            // A leap ends when the hero falls back to the ground or to one metre below the
            // surface.
            if (waterLeap && verticalSpeed <= 0 && (body.isGrounded || hero.position.y <= waterLine - 1f)) waterLeap = false;
            // Leaping from deep water needs the hero near the surface, within 1.08 m below it,
            // with the jump armed and up or jump pressed.
            if (water && !waterLeap && !dead && surfaceJumpArmed && hero.position.y >= waterLine - 1.08f && (input.vertical > .01f || input.jump))
            {
                waterLeap = true; surfaceJumpArmed = false; verticalSpeed = surfaceJumpSpeed; airborne = true; landUntil = 0;
                airVelocity = forward * swimSpeed;
            }
            bool shouldSwim = water && !waterLeap;
            if (shouldSwim != swimming) {
                swimming = shouldSwim; poseAge = 0; lastSwimPose = "";
                // Resume free vertical depth only if already deep.
                freeSwim = swimming && hero.position.y < waterLine - 1.65f;
                haveSurface = false; Equipment();
            }
            if (swimming)
            {
                CloseGlider();
                airborne = false; verticalSpeed = 0; airVelocity = Vector3.zero;
                // Normal swimming remains planar; only downward input releases it from the surface.
                var swimDirection = forward;
                if (input.rightMouse && Mathf.Abs(movement.y) > .001f)
                    swimDirection = Quaternion.Euler(cameraControl.pitch, hero.eulerAngles.y, 0) * Vector3.forward * movement.y + hero.right * movement.x;
                if (Mathf.Abs(input.vertical) > .001f) swimDirection.y = input.vertical;
                swimDirection = Vector3.ClampMagnitude(swimDirection, 1);
                // A downward component below -0.08 starts free swim. It ends near the surface
                // unless the hero is still diving.
                if (swimDirection.y < -.08f) freeSwim = true;
                if (freeSwim && hero.position.y >= waterLine - 1.02f && swimDirection.y >= 0) freeSwim = false;
                if (!freeSwim) swimDirection.y = 0;
                if (dead) swimDirection = Vector3.zero;
                SwimMove(swimDirection, Time.deltaTime);
                if (!dead) SetState(swimDirection.sqrMagnitude > .01f ? "Swim" : "SwimIdle");
                // Zero in surface swim or without forward input. Otherwise it is the dive angle,
                // with horizontal speed floored at 0.1. For example, (0,-0.5,0.866) gives +30°,
                // and the result is clamped to ±60.
                float targetPitch = !freeSwim || Mathf.Abs(movement.y) <= .05f ? 0f :
                    -Mathf.Atan2(swimDirection.y, Mathf.Max(.1f, Vector3.ProjectOnPlane(swimDirection, Vector3.up).magnitude)) * Mathf.Rad2Deg;
                // Exponential smoothing toward the target at a rate of 6 per second.
                swimPitch = Mathf.Lerp(swimPitch, Mathf.Clamp(targetPitch, -60f, 60f), 1 - Mathf.Exp(-6 * Time.deltaTime));
                if (lastSwimPose != state) { lastSwimPose = state; poseAge = 0; }
                poseAge += Time.deltaTime;
                foreach (var subject in subjects) if (subject.gameObject.activeSelf)
                {
                    subject.transform.localRotation = Quaternion.Euler(swimPitch, 0, 0);
                    // Rebase the figure while its head line is still settling.
                    Transform head = Head(subject);
                    if (head && !dead && poseAge < 0.70f)
                    {
                        // For the first 0.7 s of a pose, the figure moves at up to 2 m/s so its
                        // head sits 1.18 m above its origin.
                        float desired = 1.18f - subject.transform.InverseTransformPoint(head.position).y;
                        subject.transform.localPosition = Vector3.MoveTowards(subject.transform.localPosition, Vector3.up * desired, 2f * Time.deltaTime);
                    }
                }
            }
            else
            {
                haveSurface = false; freeSwim = false; swimPitch = 0;
                foreach (var subject in subjects)
                {
                    subject.transform.localRotation = Quaternion.identity;
                    subject.transform.localPosition = Vector3.MoveTowards(subject.transform.localPosition, Vector3.zero, 4f * Time.deltaTime);
                }
                // Grounding is read before the glide tick so touching the ground closes the
                // glider.
                bool grounded = body.isGrounded;
                if (TickGlider(input, grounded, Time.deltaTime)) return;
                // Standing keeps -2 downward for grounding. Touching down after being airborne
                // shows Land for 0.12 s.
                if (grounded && verticalSpeed <= 0f) { verticalSpeed = -2f; if (airborne) { airborne = false; landUntil = Time.time + 0.12f; } }
                if (input.jump && grounded && !dead && !waterLeap) { verticalSpeed = jumpSpeed; airborne = true; airVelocity = forward * speed; landUntil = 0f; }
                // Walking off a ledge becomes airborne once the fall passes -2.1, keeping the
                // current ground velocity as momentum.
                if (!grounded && !airborne && verticalSpeed < -2.1f) { airborne = true; airVelocity = forward * speed; }
                Vector3 horizontal = airborne ? airVelocity : forward * speed;
                if (dead) horizontal = Vector3.zero;
                // The step uses the average of the old and new vertical speed. From 0 with g 19.3
                // and dt 0.02, the new speed is -0.386 and the step is -0.193·0.02.
                float oldVertical = verticalSpeed; verticalSpeed -= gravity * Time.deltaTime;
                var flags = body.Move((horizontal + Vector3.up * ((oldVertical + verticalSpeed) * 0.5f)) * Time.deltaTime);
                if ((flags & CollisionFlags.CollidedAbove) != 0 && verticalSpeed > 0) verticalSpeed = 0;
                // Air states come first, then a Land hold only when standing still, then Walk when
                // walking or backpedalling, otherwise Run or Idle.
                if (!dead) SetState(airborne ? (verticalSpeed > 0 ? "Jump" : "Fall") : Time.time < landUntil && forward.sqrMagnitude < 0.001f ? "Land" : forward.sqrMagnitude > 0.001f ? ((input.walk || movement.y < 0) ? "Walk" : "Run") : "Idle");
            }
            // Respawning from a fall is skipped while swimming.
            if (hero.position.y < -30 && !swimming) Teleport(spawn);
        }
        /// <summary>
        /// Uses the humanoid head bone, or searches for a transform named "bone_Head".
        /// </summary>
        public Transform Head(NewVikingSubject s) { return s.animator.isHuman ? s.animator.GetBoneTransform(HumanBodyBones.Head) : FindBone(s.transform, "bone_Head"); }
        private void LateUpdate()
        {
            if (!Ready) return;
            // In a vehicle the hero is never submerged, so breath ticks as if in air.
            if (vehicles && vehicles.Active) { submerged = false; breath.Tick(false, UnityEngine.Time.deltaTime); return; }
            var visibleSubject = subjects[third ? 2 : 1];
            Transform head = Head(visibleSubject); float eyes = head ? head.position.y : hero.position.y + 1.18f;
            // Boundary hysteresis around the water line.
            submerged = (swimming || waterLeap) && (submerged ? eyes < WaterAt(hero.position) + .06f : eyes < WaterAt(hero.position) - .12f);
            breath.Tick(submerged, Time.deltaTime);
        }
        /// <summary>
        /// Returns the first active transform named name in the hierarchy search order, or null.
        /// </summary>
        private static Transform FindBone(Transform root, string name)
        { foreach (var t in root.GetComponentsInChildren<Transform>()) if (t.name == name) return t; return null; }
    }
}
