/*
 * Token for a run of plain text. Type reports String, and TexCoords logs an error and returns zero
 * because plain text carries no texture coordinates.
 */
using System;
using UnityEngine;

namespace Quaravel.Localisation
{
	class StringTextMeshToken : ITextMeshToken
	{
		private string _textValue;
		
		internal StringTextMeshToken (string pTextValue)
		{
			_textValue = pTextValue;
		}
		
		internal override TextTokenType Type
		{
			get { return TextTokenType.String; }
		}
		
		internal override string TextValue
		{
			get { return _textValue; }
		} 
		
		internal override Vector2 TexCoords
		{
			get 
			{
				Debug.LogError("Cannot get texcoord on a string text token!");
				return Vector2.zero;
			}
		}
	}
}
