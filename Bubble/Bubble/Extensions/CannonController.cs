/*
 * Turns board nodes whose config names a cannon definition (rather than a gem) into cannon cells,
 * charges those cannons as gems of their own type are destroyed, and builds the line match a
 * cannon fires. Node creation and force-remove are hooked in the constructor, and the loop-end and
 * gem-view-destroy hooks in OnEnter; OnExit drops all four. A gem counts toward a cannon only
 * after two steps: FilterDestroyedMatches records it as logically destroyed, then OnGemViewDestroy
 * counts it once when its view goes. Both per-type sets are emptied at each loop end, so a gem can
 * charge cannons once per loop.
 */
using System;
using System.Collections.Generic;
using CodeStage.AntiCheat.ObscuredTypes;
using Garravel;

namespace Bubble.Extensions {
    public class CannonController: BubbleObjectBase, IDestroyFilter, IExtension {

        /// <summary>
        /// Every cannon created in OnNodeCreate; ForceRemove takes it out again.
        /// </summary>
        private List<Cannon> cannons = new List<Cannon>();
        /// <summary>
        /// Cannons grouped by their type string, so one destroyed gem charges every unlocked cannon
        /// sharing its type.
        /// </summary>
        private Dictionary<string, List<Cannon>> cannonsByTypes = new Dictionary<string, List<Cannon>>();
        private ObjectsDefinitions definitions;
        private SynchronizedDestroyer destroyer;

        /// <summary>
        /// Gems seen in destroyed matches this loop, keyed by type; a key exists only for types
        /// some cannon has, so other gems are ignored.
        /// </summary>
        private Dictionary<string, HashSet<Gem>> logicDestroyGems = new Dictionary<string, HashSet<Gem>>();
        /// <summary>
        /// Gems of the same types whose view destruction has already been counted this loop; this
        /// guards against counting one gem twice.
        /// </summary>
        private Dictionary<string, HashSet<Gem>> viewDestroyGems = new Dictionary<string, HashSet<Gem>>();

        public CannonController(ObjectsDefinitions definitions, SynchronizedDestroyer destroyer) : base() {
            this.definitions = definitions;
            this.destroyer = destroyer;
            EvtBase<EvtDelegate<Node, Dictionary<string, object>>>.Register("m3ObjAw", OnNodeCreate);
            EvtBase<EvtDelegate<BubbleObjectBase>>.Register(forceRemove, ForceRemove);
        }

        /// <summary>
        /// Only records gems; charging waits until the gem's view is destroyed.
        /// </summary>
        public void FilterDestroyedMatches(HashSet<Match> destroyed) {
            foreach(var match in destroyed) {
                if(match == null) continue;
                foreach(var gem in match.destroyedGems) {
                    if(gem != null) {
                        HashSet<Gem> typedDestoyedGems;
                        if(logicDestroyGems.TryGetValue(gem.type, out typedDestoyedGems)) {
                            typedDestoyedGems.Add(gem);
                        }
                    } 
                }
            }
        }

        /// <summary>
        /// Strips every other child from each cannon's node, leaving the cannon as its only
        /// occupant.
        /// </summary>
        public void OnEnter() {
            EvtBase<EvtDelegate<Board.LoopEndState>>.Register("loopEnd", OnLoopEnd);
            EvtBase<EvtDelegate<Gem>>.Register("gvde", OnGemViewDestroy);
            var removeTypes = new List<Type>();
            foreach(var cannon in cannons) {
                if(cannon == null) continue;
                var parent = cannon.parent;
                foreach(var child in parent.childs) {
                    if(child.Value != cannon) {
                        removeTypes.Add(child.Key);
                    }
                }
                // Types are gathered first and dispatched afterwards, so a handler such as
                // ForceRemove, which removes from childs, never changes the dictionary while it is
                // being enumerated.
                foreach(var removeType in removeTypes) {
                    Evt<BubbleObjectBase>.Dispatch(forceRemove, parent.childs[removeType]);
                }
                removeTypes.Clear();
            }
        }

        /// <summary>
        /// Clearing performLogicDelegate stops cannons from firing once the extension has left.
        /// </summary>
        public void OnExit() {
            foreach(var cannon in cannons) {
                if(cannon == null) continue;
                cannon.performLogicDelegate = null;
            }
            EvtBase<EvtDelegate<Board.LoopEndState>>.Unregister("loopEnd", OnLoopEnd);
            EvtBase<EvtDelegate<Gem>>.Unregister("gvde", OnGemViewDestroy);
            EvtBase<EvtDelegate<Node, Dictionary<string, object>>>.Unregister("m3ObjAw", OnNodeCreate);
            EvtBase<EvtDelegate<BubbleObjectBase>>.Unregister(forceRemove, ForceRemove);
        }

        /// <summary>
        /// Undoes OnNodeCreate for one cannon: drops it from both lookups, detaches it from its
        /// node and releases the move locks taken there. Objects that are not cannons are ignored.
        /// </summary>
        private void ForceRemove(BubbleObjectBase bObject) {
            var cannon = bObject as Cannon;
            if(cannon != null) {
                cannons.Remove(cannon);
                cannonsByTypes[cannon.type].Remove(cannon);
                cannon.performLogicDelegate = null;
                cannon.parent.childs.Remove(cannon.GetType());
                cannon.parent.UnlockMoveIn();
                cannon.parent.UnlockMoveOut();
            }
        }

        /// <summary>
        /// Charges cannons only for a gem that was logically destroyed this loop and is not yet
        /// counted. The lookup by gem.type cannot miss, because logicDestroyGems keys are added
        /// together with cannonsByTypes keys.
        /// </summary>
        private void OnGemViewDestroy(Gem gem) {
            HashSet<Gem> typedViewDestroyed;
            HashSet<Gem> typedLogicDestroyed;
            if(gem != null && logicDestroyGems.TryGetValue(gem.type, out typedLogicDestroyed) && typedLogicDestroyed.Contains(gem)
                && viewDestroyGems.TryGetValue(gem.type, out typedViewDestroyed) && !typedViewDestroyed.Contains(gem)) {
                typedViewDestroyed.Add(gem);
                var cannonsForType = cannonsByTypes[gem.type];
                foreach(var curCannon in cannonsForType) {
                    // A cannon on a locked node does not charge. Example: chargeNumber 10 and
                    // counter 9, so one more counted gem makes counter 10 and sets unlock.
                    if(!curCannon.parent.locked) {
                        curCannon.counter++;
                        if(curCannon.counter >= curCannon.chargeNumber) {
                            curCannon.unlock = true;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Only the set contents are cleared; the type keys stay so later loops keep tracking.
        /// </summary>
        private void OnLoopEnd(Board.LoopEndState state) {
            foreach(var destroyedData in logicDestroyGems) {
                destroyedData.Value.Clear();
            }
            foreach(var destroyedData in viewDestroyGems) {
                destroyedData.Value.Clear();
            }
        }

        /// <summary>
        /// A cannon is built only when the config's gem type has no Gem definition but does resolve
        /// to a Cannon definition.
        /// </summary>
        private void OnNodeCreate(Node node, Dictionary<string, object> config) {
            if(config != null) {
                var objectType = config.GetVal<string>("gem");
                if(!string.IsNullOrEmpty(objectType)) {
                    var testDef = definitions.GetDef<Gem>(objectType);
                    if(testDef == null) {
                        var cannonDef = definitions.GetDef(objectType);
                        if(cannonDef is Cannon) {
                            // Clears the gem entry in the shared config once the type has been
                            // claimed as a cannon.
                            config.SetVal("gem", null);
                            // The cannon is a copy built from the definition, and it locks the
                            // node against moves in both directions until ForceRemove unlocks it.
                            node.SetChild(new Cannon(cannonDef as Cannon));
                            node.LockMoveIn();
                            node.LockMoveOut();
                            // Reads the cannon back from the node so parent, direction and charge
                            // settings are set on the instance the node actually holds.
                            var cell = node.GetChild<Cannon>();
                            cell.parent = node;
                            cell.direction = (Vector2i.Direction)config.GetVal<int>("cd", 0);
                            // The charge threshold comes from config, with 10 passed as the
                            // fallback.
                            cell.chargeNumber = config.GetVal<int>("ccn", 10);
                            cannons.Add(cell);
                            cell.performLogicDelegate = PerformCannon;
                            if(!cannonsByTypes.ContainsKey(cell.type)) {
                                cannonsByTypes.Add(cell.type, new List<Cannon>());
                            }
                            cannonsByTypes[cell.type].Add(cell);
                            if(!logicDestroyGems.ContainsKey(cell.type)) {
                                logicDestroyGems.Add(cell.type, new HashSet<Gem>());
                                viewDestroyGems.Add(cell.type, new HashSet<Gem>());
                            }
                            node.canBeTarget = false;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Walks one line from the cannon's node in its direction, allowing its listed obstacles.
        /// The match is tagged as cannon-triggered before it is handed to the caller's performMatch
        /// callback.
        /// </summary>
        private void PerformCannon(Cannon cannon, Action<Match> performMatch) {
            var match = destroyer.ProceedOneDirectionLine(cannon.parent.position, cannon.vectorDirection, false, cannon.allowedObstacles);
            CannonControllerProperties.SetMatchTriggeredByCannon(match);
            performMatch.Invoke(match);
        }        
    }
}
