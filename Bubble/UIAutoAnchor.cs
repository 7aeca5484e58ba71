/*
 * At startup, retargets the four anchors of the widget's UIRect to the camera rendering this
 * object's layer or to an object found by name. It then copies the configured offsets, refreshes
 * the anchors and disables itself. Sides whose Anchor has assign cleared are left as they are.
 */
using System;
using Garravel;
using UnityEngine;

[ RequireComponent( typeof( UIRect ) ) ]
public class UIAutoAnchor : MonoBehaviour
{
    [Serializable]
    public class Anchor
    {
        [CustomTitle("Use camera", "Will find camera by layer of this widget.")]
        public bool useCamera;
        [CustomTitle("Use game object with gived name", "Will find game object by name. This option is very slow!")]
        public bool useGameObject;
        [EditableIf("useGameObject", false)]
        public string gameObjectName;
        public bool assign;
        public int absolute;
        public float relative;
    }

	public Anchor left;
	public Anchor right;
	public Anchor top;
	public Anchor bottom;

	private UIRect target;

	private bool started = false;
	
	protected void Awake()
	{
		target = GetComponent<UIRect>();

		// Start relies on target being set, so a missing UIRect stops here with an exception.
		if ( target == null )
			throw new NullReferenceException( "Missing required component." );
	}

	/// <summary>
	/// Also runnable from the component's context menu to reapply the anchors in the editor.
	/// </summary>
	[ContextMenu( "Fix now" )]
	protected void Start()
	{
        if ( target != null )
        {
            FixAnchor( left, target.leftAnchor );
            FixAnchor( right, target.rightAnchor );
            FixAnchor( top, target.topAnchor );
            FixAnchor( bottom, target.bottomAnchor );

            target.ResetAnchors();
            target.UpdateAnchors();
        }

		enabled = false;
	}

	private void FixAnchor( Anchor anchor, UIRect.AnchorPoint targetAnchor )
	{
		if ( anchor == null || ( !anchor.assign ) || targetAnchor == null )
			return;

		// The camera option takes precedence over lookup by name.
		if ( anchor.useCamera )
		{
			UICamera camera = UICamera.FindCameraForLayer( gameObject.layer );

			if ( camera != null )
				targetAnchor.target = camera.transform;
			else
				Debug.LogError( "Can't fix anchor. Can't find camera for current game object layer!" );
		}
		else if ( anchor.useGameObject && !string.IsNullOrEmpty( anchor.gameObjectName ) )
		{
			GameObject go = GameObject.Find( anchor.gameObjectName );

			if ( go != null )
				targetAnchor.target = go.transform;
			else
				Debug.LogError( "Can't fix anchor. Can't find camera for current game object layer!" );
		}

		// если выставили цель, то выставляем параметры сдвига
		if ( targetAnchor.target != null )
		{
			targetAnchor.absolute = anchor.absolute;
			targetAnchor.relative = anchor.relative;
		}
	}
}
