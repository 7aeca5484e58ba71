/*
 * Makes the atlas hand out a copy of its sprite material that uses customShader and extra float
 * and vector parameters, some of them scaled by the atlas pixel size. The copy is built on first
 * read of spriteMaterial, cached for the component's lifetime and destroyed with it.
 */
using System;
using UnityEngine;

public class UIAtlasWithCustomShader : UIAtlas
{
	[Serializable]
	public class ShaderParamSingle
	{
		public string name;
		public float value;
		public bool multipleByPixelSize;
	}

	[Serializable]
	public class ShaderParamVector4
	{
		public string name;
		public Vector4 value;
		public bool multipleByPixelSize;
	}

    [HideInInspector][SerializeField] public Shader customShader = null;

	[SerializeField] public ShaderParamSingle[] customParamsSimple;

	[SerializeField] public ShaderParamVector4[] customParamsVector4;

    private Material customMaterial = null;

    public override Material spriteMaterial
    {
        get
        {
			// Built only once, so later edits to the parameter arrays or the shader are not
			// applied to the cached copy. A null base material yields null.
			if ( customMaterial == null && base.spriteMaterial != null )
			{
				float currentPixelSize = pixelSize;

				customMaterial = new Material( base.spriteMaterial );//создаём копию того материала, который выставлен в атласе
				customMaterial.shader = customShader; //и выставляем свой шейдер, параметры остаются те, что указаны в атласе

				//теперь можем выставить свои
				if ( customParamsSimple != null )
				{
					for ( int i = 0; i < customParamsSimple.Length; ++i )
					{
						ShaderParamSingle p = customParamsSimple[i];

						float newValue = p.value;

						// A value of 2 with pixelSize 0.5 becomes 1.
						if ( p.multipleByPixelSize )
							newValue = newValue * currentPixelSize;

						customMaterial.SetFloat( p.name, newValue );
					}
				}
				
				if ( customParamsVector4 != null )
				{
					for ( int i = 0; i < customParamsVector4.Length; ++i )
					{
						ShaderParamVector4 p = customParamsVector4[i];

						Vector4 newValue = p.value;

						if ( p.multipleByPixelSize )
							newValue = newValue * currentPixelSize;

						customMaterial.SetVector( p.name, newValue );
					}
				}
			}

			return customMaterial;
        }
        // Assignments are ignored; the material comes only from the getter.
        set
        {
        }
    }

    private void OnDestroy()
    {
		if ( customMaterial )
			Destroy( customMaterial );
    }
}
