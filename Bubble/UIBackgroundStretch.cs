/*
 * Sizes a sprite or texture to cover the whole screen in the UI root's virtual units while keeping
 * its aspect ratio, cropping the overflowing side and shifting it by an alignment factor.
 * UpdateSize does the work and runs on whichever events the flags choose. It also runs every frame
 * while the source size is still unknown, and CacheTextureSize reads that size from the texture or
 * sprite. The result is applied either as width and height or as a scale.
 */
using Garravel;
using UnityEngine;

[ExecuteInEditMode]
[RequireComponent( typeof( UIBasicSprite ) )]
public class UIBackgroundStretch : MonoBehaviour
{
	public bool workOnScale = false;

	public bool onEnable;
	public bool onStart;
	public bool onFixedUpdate = false;
	public bool onUpdate = false;
	public bool onLateUpdate = false;
	public bool onScreenResize;
	public bool onWidgetChange;

	public float alignHorizontal = 0f;
	public float alignVertical = 0f;

	public bool fixedRatio = false;

	[EditableIf( "fixedRatio", false )]
	public float ratio;

	private UIBasicSprite sprite;
	
	private int txW = 0;
	private int txH = 0;

	private bool useOnWidgetChange = false;

	private void Start()
	{
		sprite = GetComponent<UIBasicSprite>();

		if ( sprite == null )
			throw new System.NullReferenceException();

		// The flag is captured so OnDestroy unsubscribes exactly what Start subscribed, even if
		// onWidgetChange changes later.
		useOnWidgetChange = onWidgetChange;

		if ( useOnWidgetChange )
			sprite.onChange += OnWidgetChange;

		CacheTextureSize();

		// Clamped so the shift never exceeds half the overflow on either side.
		alignHorizontal = Mathf.Clamp( alignHorizontal, -1f, 1f );
		alignVertical = Mathf.Clamp( alignVertical, -1f, 1f );

		if ( onStart )
		{
			UpdateSize();
		}

		if ( onScreenResize )
			UICamera.onScreenResize += UpdateSize;
	}

	private void OnEnable()
	{
		// On the first enable this runs before Start has fetched sprite, so UpdateSize returns
		// without effect.
		if ( onEnable )
		{
			UpdateSize();
		}
	}

	private void FixedUpdate()
	{
		if ( onFixedUpdate )
		{
			UpdateSize();
		}
	}

	private void Update()
	{
		// Keeps retrying every frame while the source size is unknown, even when onUpdate is off.
		if ( onUpdate || txW == 0 || txH == 0 )
		{
			UpdateSize();
		}
	}

	private void LateUpdate()
	{
		if ( onLateUpdate )
		{
			UpdateSize();
		}
	}

	private void OnDestroy()
	{
		if ( onScreenResize )
			UICamera.onScreenResize -= UpdateSize;

		if ( useOnWidgetChange )
			sprite.onChange -= OnWidgetChange;
	}

	private void OnWidgetChange()
	{
		CacheTextureSize();
		UpdateSize();
	}

	private void CacheTextureSize()
	{
		if ( sprite is UITexture )
		{
			Texture2D tx = sprite.mainTexture as Texture2D;

			if ( tx )
			{
				txW = tx.width;
				txH = tx.height;
			}
		}
		else if ( sprite is UISprite )
		{
			// For UISprite, the widget's current local size stands in for the source size; other
			// UIBasicSprite types leave the cached size unchanged.
			txW = Mathf.RoundToInt( sprite.localSize.x );
			txH = Mathf.RoundToInt( sprite.localSize.y );
		}
	}

	private void UpdateSize()
	{
		if ( sprite == null )
			return;

		if ( !fixedRatio )
		{
			if ( txW == 0 || txH == 0 )
			{
				CacheTextureSize(); // при затяжной загрузки спрайта, может спрайт когда-то всё же появится

				if ( txW == 0 || txH == 0 )
					return;
			}
		}

		int sw = Screen.width;
		int sh = Screen.height;

		if  ( sprite.root == null )
			return;

		int masterWidth = sprite.root.manualWidth;
		int masterHeight = sprite.root.manualHeight;

		float targetRatio = (float)sw / (float)sh;
		float spriteRatio = fixedRatio ? ratio : (float)txW / (float)txH;

		int targetWidth = 0;
		int targetHeight = 0;

		// если какая-то из сторон = 0, то подбираем под неё вторую сторону
		if ( masterHeight == 0 )
		{
			masterHeight = Mathf.RoundToInt( masterWidth / targetRatio );
		}
		else
		{
			masterWidth = Mathf.RoundToInt( masterHeight * targetRatio );
		}

		// если текстура занимает большую область экрана, тянем её по высоте и центруем по ширине
		if ( spriteRatio > targetRatio )
		{
			targetHeight = masterHeight;
			targetWidth = Mathf.RoundToInt( masterHeight * spriteRatio );

			sprite.transform.localPosition = MathUtils.Round( new Vector3( Mathf.Floor( alignHorizontal * ( targetWidth - masterWidth ) * 0.5f ), 0f, 0f ) );
		}
		// если область экрана шире, то тянем по ширине
		else if ( spriteRatio < targetRatio )
		{
			targetHeight = Mathf.RoundToInt( masterWidth / spriteRatio );
			targetWidth = masterWidth;

			sprite.transform.localPosition = MathUtils.Round( new Vector3( 0f, Mathf.Floor( alignVertical * ( targetHeight - masterHeight ) * 0.5f ), 0f ) );
		}
		else
		{
			targetHeight = masterHeight;
			targetWidth = masterWidth;

			sprite.transform.localPosition = Vector3.zero;
		}

		if ( workOnScale )
		{
			// Scale is relative to the cached source size in pixels.
			float scaleX = (float)targetWidth / (float)txW;
			float scaleY = (float)targetHeight / (float)txH;
			sprite.transform.localScale = new Vector3( scaleX, scaleY, 1f );
		}
		else
		{
			sprite.width = targetWidth;
			sprite.height = targetHeight;
		}
	}
}
