/*
 * Tweens a color over the action's duration, from the value found on the target at start to
 * targetColor. OnEnter picks one component to drive, in this order: an ISprite on the target, its
 * Renderer's material, a Light, then an ISprite in its children. It records that component's
 * current color as originalColor. Each Update lerps between the two colors by the progress rate
 * and writes the result to whichever reference was set. Instances are pooled through Give and
 * GiveBack.
 */
namespace Garravel
{
    using System;
    using System.Diagnostics;
    using UnityEngine;
    using Object = UnityEngine.Object;
    using Debug = UnityEngine.Debug;
    
    public class ColornGUIObject : ActionInterval
    {
        static PooledQueue<ColornGUIObject> pool = new PooledQueue<ColornGUIObject>();

        protected ColornGUIObject( Color color, float duration ) : base( duration )
        {
            targetColor = color;
        }

        ISprite targetWidget;
        Material targetMaterial;
        Light targetLight;
        
        public Color targetColor
        {
            get; protected set;
        }
        
        public Color originalColor
        {
            get; protected set;
        }

        public static ColornGUIObject Give( Color color, float duration )
        {
            ColornGUIObject action;
            
            if ( pool.Count > 0 )
            {
                action = pool.Dequeue();
                action.Init( color, duration );
            }
            else
            {
                action = new ColornGUIObject( color, duration );
            }

            return action;
        }
        
        /// <summary>
        /// Resets both colors to white and forgets the chosen component before the base clean runs.
        /// </summary>
        public override void Clean()
        {
            Color _white = Color.white;
            originalColor = _white;
            targetColor = _white;
            targetWidget = null;
            targetMaterial = null;
            targetLight = null;
            base.Clean();
        }
        
        public override bool GiveBack()
        {
            if ( base.GiveBack() )
            {
                pool.Enqueue( this );
                return true;
            }
            return false;
        }

        /// <summary>
        /// Re-initialises a pooled instance. Interval returns to zero through ActionInterval.Init.
        /// </summary>
        protected void Init( Color color, float _duration )
        {
            base.Init( _duration );
            targetColor = color;
        }

        public override void OnEnter( UnityEngine.GameObject newTarget )
        {
            base.OnEnter( newTarget );

            // With no target the action aborts at once. Because it has not been registered yet,
            // removeAction reports false and onAbort is not invoked.
            if ( target == null )
            {
                Abort( 0 );
                return;
            }

            var theWidget = target.GetComponent<ISprite>();
            if ( theWidget != null )
            {
                targetWidget = theWidget;
                originalColor = theWidget.color;
                return;
            }
            
            var renderer = target.GetComponent<Renderer>();
            if ( renderer != null )
            {
                var curentMaterial = renderer.material;
                
                if ( curentMaterial != null )
                {
                    targetMaterial = curentMaterial;
                    originalColor = targetMaterial.color;
                    return;
                }
            }
            
            var light = target.GetComponent<Light>();
            if ( light != null )
            {
                targetLight = light;
                originalColor = targetLight.color;
                return;
            }
            
            theWidget = target.GetComponentInChildren<ISprite>();
            if ( theWidget != null )
            {
                targetWidget = theWidget;
                originalColor = theWidget.color;
                return;
            }
            
            // Reached only when none of the four sources exists. The action still runs, but Update
            // writes nowhere.
            OnEnterDebug();
        }
        
        [Conditional( "UNITY_EDITOR" )]
        [Conditional( "DEBUG" )]
        void OnEnterDebug()
        {
            Debug.LogError("Target game object doesn't have UIWidget, Renderer with material or light component.");
        }

        public override void Update( float timeRate )
        {
            base.Update( timeRate );
            
            // Color.Lerp clamps the rate to 0..1. From white to black at rate 0.25 this gives
            // (0.75, 0.75, 0.75, 1).
            var tempColor = Color.Lerp( originalColor, targetColor, timeRate );
            if ( targetWidget != null )
            {
                targetWidget.color = tempColor;    
            }
            else if ( targetMaterial != null )
            {
                targetMaterial.color = tempColor;
            }
            else if ( targetLight != null )
            {
                targetLight.color = tempColor;
            }
        }
    }
}
