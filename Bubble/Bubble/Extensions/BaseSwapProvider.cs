using UnityEngine;

namespace Bubble.Extensions
{
    /// <summary>
    /// SwapProviderBaseSimple is class for swap processing it is singles and it doesn't allows to record the sequense of swaps that are made on the field
    /// </summary>
    public class BaseSwapProvider : BubbleObjectBase, IExtension, ISwapProvider
    {
        /// <summary>
        /// Event name shared with whoever raises the swap; both sides must use this exact string.
        /// </summary>
        public const string swapEvent = "m3InteractionSwap";

        private EvtDelegate<Node, Node, bool> onSwap;


        public BaseSwapProvider() : base()
        {
        }

        /// <summary>
        /// Registers callback delegate for swap event 
        /// </summary>
        public void SetCallback(EvtDelegate<Node, Node, bool> callback)
        {
            this.onSwap = callback;
        }

        public void SetCallback(EvtDelegate<Match> callback)
        {
            //it's empty method, it needs here because it's required method of inheriting
            //for different interfaces of SwapProvider
        }
        /// <summary>
        /// Method registers corresponding event
        /// </summary>
        public void OnEnter()
        {
            // The handler must be set through SetCallback before entering, and the same delegate
            // instance is later used to unregister, so replacing it between OnEnter and OnExit
            // would leave the first one registered.
            EvtBase<EvtDelegate<Node, Node, bool>>.Register(swapEvent, onSwap);
        }

        /// <summary>
        /// Method removes making Swap event
        /// </summary>
        public void OnExit()
        {
            EvtBase<EvtDelegate<Node, Node, bool>>.Unregister(swapEvent, onSwap);
        }
    }
}
