/*
 * Keeps every registered body and advances them together one step at a time. Each step rebuilds
 * the contact list by testing body pairs, half-steps all velocities, resolves the contacts, moves
 * all bodies, and then applies positional correction using the same contacts. UpdateOneFrame wraps
 * Step so that a frame id is only processed once. AreaAffectBodies reshapes a shared tester body
 * into a query area and passes each rigid body it touches to a callback.
 */
using System.Collections.Generic;

namespace Kite.Physics2D {
    /// <summary>
    /// takes care of collision, velocity
    /// </summary>
    internal class World {
        // just to simulate water friction for now

        internal const float mediumDensity = 997f;
        /// <summary>
        /// Starting at -1 lets frame 0 run. After frame 5 has run, later calls with id 5 or 4
        /// return without stepping.
        /// </summary>
        private int frameId = -1;
        private List<Body> bodies = new List<Body>();
        private List<ContactManifold> contacts = new List<ContactManifold>();

        /// <summary>
        /// Shared by every AreaAffectBodies call, which reshapes and resets it each time, so it
        /// only holds the most recent query.
        /// </summary>
        private Body testerBody = Body.GetTesterBody();

        internal delegate void BodyEffect(ServerUnit unit, float penetration);

        internal Body AddBody(BodyPrototype bp, ServerUnit unit, Vec2 position, Angle rotation, bool ghost = false) {
            var res = new Body(bp, unit, position, rotation);
            bodies.Add(res);
            if (ghost) {
                res.SetBodyType(Body.BodyType.Ghost, Body.BodyType.None);
            }
            return res;
        }

        internal void RemoveBody(Body b) {
            bodies.Remove(b);
        }

        /// <summary>
        /// needs to be protected against repeteadly ticking on the same frame.
        /// </summary>
        internal void UpdateOneFrame(float deltaT, int frameId) {
            if (frameId <= this.frameId) {
                return;
            }
            this.frameId = frameId;
            Step(deltaT);
        }

        /// <summary>
        /// after the call to world
        /// </summary>
        internal void Step(float deltaT) {
            // Contacts last only one step, so Resolve and PositionalCorrection act on pairs found
            // in this step alone.
            contacts.Clear();
            // detect collisions
            for (int i = 0; i < bodies.Count; i++) {
                var bodyA = bodies[i];

                // Starting at i + 1 tests each unordered pair once and never tests a body against
                // itself.
                for (int j = i + 1; j < bodies.Count; j++) {
                    // check if collides, we don't check our own dude
                    var bodyB = bodies[j];
                    if (bodyA.inverseMass == 0 && bodyB.inverseMass == 0) {
                        continue;
                    }
                    if (ReferenceEquals(bodyA.unit, bodyB.unit) || ServerUnit.SkipCollision(bodyA.unit, bodyB.unit, bodyA.bodyType, bodyB.bodyType)) {
                        continue; // custom species conditions
                    }

                    // this shouldn't logical, it should be a AND between the 2 directions, but our items are too tiny to care
                    if ((!Utils.HasFlag(bodyA.interactionFlags, bodyB.bodyType) || Utils.HasFlag(bodyA.ignoreFlags, bodyB.bodyClass))
                       && (!Utils.HasFlag(bodyB.interactionFlags, bodyA.bodyType) || Utils.HasFlag(bodyB.ignoreFlags, bodyA.bodyClass))) {
                        // A pair is skipped only when both sides reject it. A side rejects when
                        // its interactionFlags lack the other's bodyType or its ignoreFlags
                        // contain the other's bodyClass, so one accepting side is enough to keep
                        // the pair.
                        continue; // global type checks
                    }

                    var contact = Shape.CalculateCollision(bodyA, bodyB);

                    if (contact.hasContact) {
                        contacts.Add(contact);
                    }
                }
            }
            // Velocities are half-stepped for all bodies before any contact is resolved. Positions
            // move only after all impulses are applied.
            for (int i = 0; i < bodies.Count; i++) {
                bodies[i].HalfStepVelocity(deltaT);
            }

            for (int i = 0; i < contacts.Count; i++) {
                contacts[i].Resolve();
            }

            for (int i = 0; i < bodies.Count; i++) {
                bodies[i].StepPosition(deltaT);
            }

            for (int i = 0; i < contacts.Count; i++) {
                // Correction uses contacts detected before this step's movement.
                contacts[i].PositionalCorrection();
            }
        }

        internal void Reset() {
            for (int i = 0; i < bodies.Count; i++) {
                bodies[i].Reset(bodies[i].position, bodies[i].rotation);
            }
        }

        internal void AreaAffectBodies(Vec2 pos, float effectRadius, ServerUnit skipThisUnit, BodyEffect effect) {
            // The shape size takes a full width in x, so the radius is doubled; for example, a
            // radius of 3 gives an x size of 6.
            var diameter = effectRadius + effectRadius; // the vector is a unity class :(
            testerBody.shape.Update(pos, Angle.Zero, new UnityEngine.Vector3(diameter, 0, 0));
            testerBody.Reset(pos, Angle.Zero);

            for (int i = 0; i < bodies.Count; i++) {

                var bod = bodies[i];

                // Bodies without a unit, the excluded unit and every body that is not a RigidBody
                // are never reported.
                if (bod.unit == null || ReferenceEquals(bod.unit, skipThisUnit)
                    || bod.bodyType != Body.BodyType.RigidBody) {
                    continue;
                }
                var contact = Shape.CalculateCollision(testerBody, bod);

                if (contact.hasContact) {
                    var pen = contact.Penetration;
                    effect(bod.unit, pen);
                }
            }
        }
    }
}
