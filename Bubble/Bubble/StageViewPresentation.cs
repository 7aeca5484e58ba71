using System.Collections.Generic;
using Garravel;
using UnityEngine;

namespace Bubble
{
    /// <summary>
    /// Moves the board camera across the level's areas when the level starts and between
    /// sub-levels, and dispatches presentationEnds when the start-up pass is done.
    /// </summary>
    public class StageViewPresentation : MonoBehaviour
    {
        public const string animStart = "presentationAnimStart";
        public const string animStop = "presentationAnimStop";

        public const string presentationEndsEvent = "presentationEnds";

        private const float animTime = 1.0f;

        private StageView stageView;

        private bool started = false;
        private bool onlyPresentation = false;

        private Scheduler scheduler;

        void Awake()
        {
            scheduler = Scheduler.Instance;
            scheduler.Required();
        }

        void SetStageView(StageView stageView)
        {
            this.stageView = stageView;
        }

        void Start()
        {
            EvtBase<EvtDelegate>.Register("nextSubLevel", OnNextSubLevel);
        }

        void OnDestroy()
        {
            EvtBase<EvtDelegate>.Unregister("nextSubLevel", OnNextSubLevel);
            if (scheduler != null)
            {
                scheduler.UnscheduleAllForTag(this);
            }
            scheduler = null;
        }

        void StartLevel()
        {
            // StartLevel is idempotent; a second call would start another presentation loop on top
            // of the running one.
            if (started)
                return;
            started = true;

            StartMultiAreasPresentation();
        }

        bool ShouldAnimate() // Asegura que la animación solo se ejecutará en los casos en los que sea necesaria.
        {
            Vector4i area = stageView.graph.array.currentArea; // (x,y,z,w), dimensiones actuales visibles del graph.
            int lowestRowContainsOnlyHiddenNodes = stageView.graph.LowestRowContainsOnlyHiddenNodes() ? 1 : 0; // Si la fila mas baja es visible puede variar este integer.
            int highestRowContainsOnlyHiddenNodes = stageView.graph.HighestRowContainsOnlyHiddenNodes() ? 1 : 0; // Si la fila mas alta es visible puede variar este integer.
            // Example: with stageHeight 10 and area.w 11 with no hidden edge rows, 10 - 12 = -2,
            // so the area is taller than the screen and needs the upward pan.
            int heightDiff = stageView.stageHeight - (area.w + 1 - lowestRowContainsOnlyHiddenNodes - highestRowContainsOnlyHiddenNodes); // Si es negativo, significa que necesitamos animación.
            int amountOfAreas = stageView.graph.array.amountOfAreas;
            // A single area that fits on screen needs no camera pass at all.
            return amountOfAreas > 1 || heightDiff < 0;
        }

        void StartMultiAreasPresentation()
        {
            if (ShouldAnimate()) // Asegura que la animación solo se ejecutará en los casos en los que sea necesaria.
                PresentationLoop(stageView.graph.array.amountOfAreas); // Ejecuta la animación amountOfAreas de veces.
            else
                Evt.Dispatch(presentationEndsEvent);
        }

        /// <summary>
        /// Jumps straight to the last area without tweening, in presentation-only mode, so that
        /// node visibility is not toggled during the jump.
        /// </summary>
        void PrepareMultiAreasPresentation()
        {
            onlyPresentation = true;
            int amountOfAreas = stageView.graph.array.amountOfAreas;
            // Areas are indexed 0 to amountOfAreas-1; this selects the last one.
            stageView.graph.array.SetTo(amountOfAreas - 1);
            NextSubLevel(null, true);
            if (!ShouldAnimate()) // Asegura que la animación solo se ejecutará en los casos en los que sea necesaria.
            {
                onlyPresentation = false;
                if (stageView.onStartFinish != null)
                {
                    // onStartFinish is deferred one scheduler tick and cleared after the call, so
                    // it runs at most once.
                    scheduler.Schedule(() =>
                    {
                        stageView.onStartFinish();
                        stageView.onStartFinish = null;
                    }, .0f, this);
                }
            }
        }

        void PresentationLoop(int index)
        {
            // Counts down from amountOfAreas-1 to 0, showing each area in turn; on reaching -1 the
            // presentation ends.
            --index;
            if (index >= 0) // Ejecuta la animación amountOfAreas de veces.
            {
                // stageView.anim counts running animations; each increment here is matched by the
                // decrement in the scheduled callback.
                ++stageView.anim;
                scheduler.Schedule(() =>
                {
                    stageView.graph.array.SetTo(index);
                    NextSubLevel(() =>
                    {
                        // The next step is only queued when the camera move for this area
                        // finishes, so the areas play one after another and do not overlap.
                        PresentationLoop(index);
                    });
                    --stageView.anim;
                }, .3f, this);
            }
            else
            {
                onlyPresentation = false;
                if (stageView.onStartFinish != null)
                {
                    scheduler.Schedule(() =>
                    {
                        stageView.onStartFinish();
                        stageView.onStartFinish = null;
                    }, .0f, this);
                }
                Evt.Dispatch(presentationEndsEvent);
            }
        }

        void OnMoveCameraTo(Dictionary<string, object> parameters)
        {
            bool nextSubLevel = parameters.GetVal<bool>("nextSubLevel");
            int destinationY = parameters.GetVal<int>("destinationY");
            // In presentation-only mode nodes are left enabled, so the pass over the areas does
            // not hide and re-show them.
            if (!onlyPresentation)
                stageView.SetVisibleNodesEnabled(false, nextSubLevel);
            // oldLowPosY must be saved before currentLowPosY is overwritten, so UpdateVisibleArea
            // can compare the previous and new positions.
            stageView.oldLowPosY = stageView.currentLowPosY;
            stageView.currentLowPosY = destinationY;
            stageView.UpdateVisibleArea();
            if (!onlyPresentation)
                stageView.SetVisibleNodesEnabled(true, false);
            // The callers move the camera themselves and step "onTween" from 0 to 1 beside it; the
            // window and the nodes change at once here, so the tween has nothing to follow.
            parameters["onTween"] = (UpdateValue.UpdateValueDelegate)(value => { });
        }

        void OnNextSubLevel()
        {
            // Sub-level changes reported before the stage has started are ignored; the start-up
            // presentation handles those.
            if (!stageView.stage.started)
                return;
            ++stageView.anim;
            scheduler.Schedule(() =>
            {
                NextSubLevel();
                --stageView.anim;
            }, 0.75f, this);
        }

        void NextSubLevel(EvtDelegate onFinish = null, bool immediate = false)
        {
            Vector4i area = stageView.graph.array.currentArea; // (x,y,z,w), dimensiones actuales visibles del graph.
            int lowestRowContainsOnlyHiddenNodes = stageView.graph.LowestRowContainsOnlyHiddenNodes() ? 1 : 0; // Si la fila mas baja es visible puede variar este integer.
            int highestRowContainsOnlyHiddenNodes = stageView.graph.HighestRowContainsOnlyHiddenNodes() ? 1 : 0; // Si la fila mas alta es visible puede variar este integer.
            int heightDiff = stageView.stageHeight - (area.w + 1 - lowestRowContainsOnlyHiddenNodes - highestRowContainsOnlyHiddenNodes);
            // Centres the area horizontally. Example: stageWidth 11, area.x 0, area.z 9 gives 0 -
            // (11 - 9 - 1) * 0.5 = -0.5 tiles.
            float screenOffsetX = (float)area.x - ((float)stageView.stageWidth - (float)area.z - 1) * 0.5f;

            int destinationYBottom = area.y + lowestRowContainsOnlyHiddenNodes;
            // When the area is shorter than the screen (heightDiff > 0), the camera is shifted
            // down by half the spare rows, so the area sits centred vertically.
            Vector3 destinationBottom = Vector3.up * (destinationYBottom - (heightDiff > 0 ? (((float)heightDiff) * 0.5f) : 0)) * stageView.tileSize
                 + Vector3.right * screenOffsetX * stageView.tileSize; // Sumamos al destino el offset horizontal necesario.
            Vector2 distanceToBottom = (Vector2)(destinationBottom - stageView.gemsGamera.transform.localPosition); // Calculamos el vector con el offset, la distancia a recorrer para llegar a la posición destinationBottom.

            int destinationYTop = area.y + area.w + 1 - stageView.stageHeight - highestRowContainsOnlyHiddenNodes; // Misma lógica que la variable superior a esta, estamos calculando la posición de destino de la animación.
            Vector3 destinationTop = Vector3.up * (destinationYTop + (heightDiff > 0 ? ((float)heightDiff * 0.5f) : 0)) * stageView.tileSize // Misma lógica que la variable superior a esta.
                 + Vector3.right * screenOffsetX * stageView.tileSize; // Misma lógica que la variable superior a esta.
            Vector2 distanceToTop = (Vector2)(destinationTop - stageView.gemsGamera.transform.localPosition); // Calculamos el vector con el offset, la distancia a recorrer para llegar a la posición destinationTop.

            Evt.Dispatch(animStart);

            if (immediate)
            {
                if (heightDiff < 0) // Extend up
                {
                    Dictionary<string, object> parameters = new Dictionary<string, object>
                    {
                        {"distance", distanceToTop},
                        {"destinationY", destinationYTop},
                        {"end", true},
                        {"nextSubLevel", true}
                    };
                    // OnMoveCameraTo receives parameters by SendMessage and must put an "onTween"
                    // delegate into the dictionary; the code reads it straight back and calls it
                    // with no null check.
                    gameObject.SendMessage("OnMoveCameraTo", parameters);
                    UpdateValue.UpdateValueDelegate onEnd = parameters.GetVal<UpdateValue.UpdateValueDelegate>("onTween");
                    stageView.gemsGamera.localPosition = destinationTop;
                    // An immediate move sets the camera position directly and calls the tween
                    // callback once with 1.0, standing in for a finished tween.
                    onEnd(1.0f);
                }

                else
                {
                    Dictionary<string, object> parameters = new Dictionary<string, object>
                    {
                        {"distance", distanceToBottom},
                        {"destinationY", destinationYBottom},
                        {"end", true},
                        {"nextSubLevel", true}
                    };
                    gameObject.SendMessage("OnMoveCameraTo", parameters);
                    UpdateValue.UpdateValueDelegate onEnd = parameters.GetVal<UpdateValue.UpdateValueDelegate>("onTween");
                    stageView.gemsGamera.localPosition = destinationBottom;
                    onEnd(1.0f);
                }
                if (onFinish != null)
                    onFinish();
                Evt.Dispatch(animStop);
            }
            else
            {
                System.Func<ActionInterval, ActionEase> easeActionWrapper = (ActionInterval action) => { return EaseSineInOut.Give(action); };
                ++stageView.anim;
                Sequence seq = Sequence.Give();
                GameObject callStart = stageView.gemsGamera.gameObject;

                gameObject.SendMessage("StagePresentationStart");

                // A tall area is shown top first and then panned down to the bottom; a short area
                // only gets the bottom move.
                if (heightDiff < 0)
                {
                    // Vector3.zero is only a starting value; the real target is set inside the
                    // Call, once OnMoveCameraTo has run at the moment the step begins.
                    MoveLocalTo move = MoveLocalTo.Give(Vector3.zero, animTime, false);
                    UpdateValue update = UpdateValue.Give(0.0f, 1.0f, 1.0f, null, false);

                    Simultaneity simultaneity = Simultaneity.Give(easeActionWrapper(move), easeActionWrapper(update));

                    seq.AddAction(Call.Give(() =>
                    {
                        // onlyPresentation is raised just for the SendMessage, so that
                        // OnMoveCameraTo does not toggle nodes a second time, and is then
                        // restored.
                        bool tempOnlyPresentation = onlyPresentation;
                        if (!tempOnlyPresentation)
                            stageView.SetVisibleNodesEnabled(false, true);
                        onlyPresentation = true;
                        Dictionary<string, object> parameters = new Dictionary<string, object>
                        {
                            {"distance", distanceToTop},
                            {"destinationY", destinationYTop},
                            {"end", true},
                            {"nextSubLevel", true}
                        };
                        gameObject.SendMessage("OnMoveCameraTo", parameters);
                        UpdateValue.UpdateValueDelegate value = parameters.GetVal<UpdateValue.UpdateValueDelegate>("onTween");
                        move.targetPosition = destinationTop;
                        update._set = value;
                        onlyPresentation = tempOnlyPresentation;
                        MonoSingleton<SoundManager>.instance.PlaySound(SoundType.effect_board_change);
                    }));
                    seq.AddAction(simultaneity);
                }

                MoveLocalTo move2 = MoveLocalTo.Give(Vector3.zero, animTime, false);
                UpdateValue update2 = UpdateValue.Give(0.0f, 1.0f, 1.0f, null, false);

                Simultaneity simultaneity2 = Simultaneity.Give(easeActionWrapper(move2), easeActionWrapper(update2));

                seq.AddAction(Call.Give(() =>
                {
                    Dictionary<string, object> parameters = new Dictionary<string, object>
                    {
                        {"distance", distanceToBottom},
                        {"destinationY", destinationYBottom},
                        {"end", heightDiff >= 0},
                        {"nextSubLevel", true}
                    };
                    gameObject.SendMessage("OnMoveCameraTo", parameters);
                    UpdateValue.UpdateValueDelegate value = parameters.GetVal<UpdateValue.UpdateValueDelegate>("onTween");
                    move2.targetPosition = destinationBottom;
                    update2._set = value;
                    MonoSingleton<SoundManager>.instance.PlaySound(SoundType.effect_board_change);
                }));
                seq.AddAction(simultaneity2);

                Call endSeq = Call.Give(() =>
                {
                    // The Sequence may outlive this component; animStop is still dispatched so
                    // listeners are not left waiting for the animation to stop.
                    if (this) // Comprueba que el componente sigue existiendo al llegar a este punto de la ejecución.
                    {
                        gameObject.SendMessage("StagePresentationFinish");
                        --stageView.anim;
                        if (onFinish != null)
                            onFinish();
                    }
                    Evt.Dispatch(animStop);
                });
                seq.AddAction(endSeq);

                seq.Start(callStart);
            }
        }
    }
}
