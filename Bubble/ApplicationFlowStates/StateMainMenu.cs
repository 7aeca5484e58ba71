/*
 * Main menu state. While it is active it listens for play clicks and for changes to game data,
 * authorization and user level; each of those changes reruns PerformDecision. PerformDecision
 * performs gameDataRequireUpdate or synchronizationRequired when the matching condition holds. It
 * also runs once on entry, so a pending update or sync leaves the menu immediately. OnExit removes
 * each handler that OnEnter added.
 */
using Garravel;
using CaldaDex.Popups;
using UnityEngine;

namespace ApplicationFlowStates
{
    public class StateMainMenu : State
    {
        public Transition play;
        public Transition playSelectedLevel;

        public Transition connectToQuaravel;
        public Transition connectToFacebook;

        public Transition disconnectFromPalring;
        public Transition disconnectFromFacebook;

        public Transition aboutGame;

        public Transition gameDataRequireUpdate;
        public Transition synchronizationRequired;

        DataLibrary dataLibrary;
        GameMap.RemoteContentManager remoteContent;
        QuaravelHelpers quaravelHelpers;
        Garravel.Social.FacebookService facebookService;

        public StateMainMenu(StateMachine machine, string name, DataLibrary dataLibrary, QuaravelHelpers quaravelHelpers, GameMap.RemoteContentManager remoteContent, Garravel.Social.FacebookService facebookService) : base(machine, name)
        {
            this.dataLibrary = dataLibrary;
            this.remoteContent = remoteContent;
            this.quaravelHelpers = quaravelHelpers;
            this.facebookService = facebookService;
        }

        protected override void OnEnter()
        {
            base.OnEnter();

            remoteContent.SetEnableDownloadingInBackground(true);

            // Handlers are added only if base.OnEnter left the state active. OnExit removes them
            // either way, and removing a C# event handler that was never added has no effect.
            if (IsActive)
            {
                Evt.Register("flowEventMainMenuPlayClick", OnPlayClick);
                dataLibrary.onGameDataRequireUpdate += PerformDecision;
                quaravelHelpers.onAuthorizationChange += PerformDecision;
                quaravelHelpers.onAuthorizedUserLevelChange += PerformDecision;
                facebookService.onAuthorizationChange += PerformDecision;
                facebookService.onAuthorizedUserLevelChange += PerformDecision;
            }

            ThemeMusic.instance.PlayMusic(MusicType.MAP_MUSIC, 0, false);

            // Runs on entry too, so a condition that is already true when the menu opens is
            // handled without waiting for an event.
            PerformDecision();

            // Checked again because PerformDecision may already have performed a transition out of
            // this state.
            if (IsActive)
            {
                Evt.Dispatch("flowMainMenuActive");
            }
        }

        protected override void OnExit()
        {
            Evt.Unregister("flowEventMainMenuPlayClick", OnPlayClick);
            if (quaravelHelpers != null)
            {
                quaravelHelpers.onAuthorizationChange -= PerformDecision;
                quaravelHelpers.onAuthorizedUserLevelChange -= PerformDecision;
            }

            if (facebookService != null)
            {
                facebookService.onAuthorizationChange -= PerformDecision;
                facebookService.onAuthorizedUserLevelChange -= PerformDecision;
            }

            if (dataLibrary != null)
            {
                dataLibrary.onGameDataRequireUpdate -= PerformDecision;
            }

            base.OnExit();
        }

        private void OnPlayClick()
        {
            // In auto-play, the next level is set up and played directly. Otherwise the
            // cached-asset check runs before the normal play transition.
            if (GameUtils.ShouldAutoPlayLevel())
            {
                GameUtils.SetupNextAutoPlayLevel();
                playSelectedLevel.Perform();
            }
            else
            {
                remoteContent.CheckIfAllRequiredAssetsAreCached();
                play.Perform();
            }
        }

        void PerformDecision()
        {
            // Subscribed events can still arrive after the state is left; this guard ignores them.
            if (!IsActive)
                return;

            // The two conditions are checked one after the other, with no return between them.
            if (dataLibrary.gameDataRequireUpdate)
            {
                gameDataRequireUpdate.Perform();
            }

            // Setting ignoreProgressSynchronization suppresses the sync transition even when
            // GameUtils reports that sync is required.
            if (!dataLibrary.sessionData.ignoreProgressSynchronization && GameUtils.RequireSynchronization())
            {
                synchronizationRequired.Perform();
            }
        }
    }
}
