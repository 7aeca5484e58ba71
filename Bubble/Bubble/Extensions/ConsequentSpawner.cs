/*
 * Replaces destroyed gems that name a nextGem2 with that definition on the same node. Each
 * replaced gem gets a DestroyRequest linking it to the gem now on its node. For swapSpecial
 * matches only the second gem is replaced, and only when both of the first two gems name a
 * nextGem2; other matches replace each gem already marked destroyed. A set shared across all
 * matches in one call stops a gem appearing in several matches from being refilled twice.
 */
using System;
using System.Collections.Generic;
using Bubble;
using Garravel;

namespace Bubble.Extensions {
    public class ConsequentSpawner : BubbleObjectBase, IDestroyFilter, IExtension {

        private ObjectsDefinitions definitions;

        public ConsequentSpawner(ObjectsDefinitions definitions) {
            this.definitions = definitions;
        }

        public void FilterDestroyedMatches(HashSet<Match> destroyed) {
            var alreadyDestoyedGems = new HashSet<Gem>();
            foreach(var match in destroyed) {
                if(match.source == Match.DestroySource.swapSpecial) {
                    // This branch relies on swapSpecial matches holding at least two gems.
                    var gem = match.destroyedGems[0];
                    var sp = match.destroyedGems[1];
                    if(!string.IsNullOrEmpty(sp.nextGem2) && !string.IsNullOrEmpty(gem.nextGem2)) {
                        if(alreadyDestoyedGems.Contains(sp)) continue;
                        alreadyDestoyedGems.Add(sp);
                        var def = definitions.GetDef<Gem>(sp.nextGem2);
                        sp.parent.ReFill(def);
                        var request = new Gem.DestroyRequest();
                        // Read after ReFill, so the request points at whatever ReFill placed on
                        // the node.
                        request.to2 = sp.parent.gem;
                        request.fromKey = sp.key;
                        request.setDestroyed = sp.destroyed;
                        sp.destroyRequests.Add(request);
                    }
                } else {
                    foreach(var gem in match.destroyedGems) {
                        if(gem.destroyed && !string.IsNullOrEmpty(gem.nextGem2)) {
                            if(alreadyDestoyedGems.Contains(gem)) continue;
                            alreadyDestoyedGems.Add(gem);
                            var def = definitions.GetDef<Gem>(gem.nextGem2);
                            gem.parent.ReFill(def);
                            var request = new Gem.DestroyRequest();
                            request.to2 = gem.parent.gem;
                            request.fromKey = gem.key;
                            request.setDestroyed = gem.destroyed;
                            gem.destroyRequests.Add(request);
                        }
                    }
                }
            }   
        }

        /// <summary>
        /// Needs no setup or teardown; OnEnter and OnExit are empty.
        /// </summary>
        public void OnEnter() {

        }

        public void OnExit() {

        }
    }
}
