/*
 * Token for a rich-text tag. TextValue holds the tag name, alongside an optional attribute value
 * and a flag marking a closing tag. TexCoords has no meaning for a tag, so it logs an error and
 * returns zero.
 */
using System;
using UnityEngine;

namespace Quaravel.Localisation
{
	class RichTextMeshToken : ITextMeshToken
	{
		private string			_textValue 			= null;
		private string 			_tagAttributeValue 	= null;
		private bool			_isEndTag;
		
		internal RichTextMeshToken (string pTagName, string pTagAttributeValue, bool pIsEndTag)
		{
			_textValue = pTagName;
			_tagAttributeValue = pTagAttributeValue;
			_isEndTag = pIsEndTag;
		}
		
		internal override TextTokenType Type
		{
			get { return TextTokenType.RichText; }
		}
		
		internal string TagAttributeValue
		{
			get { return _tagAttributeValue; }
		}
		
		internal bool IsEndTag
		{
			get { return _isEndTag; }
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

		internal static bool IsTagSupported(string pTagName)
		{
			// Matching ignores case: "COLOR", "b" and "I" are supported, while a tag such as
			// "size" returns false.
			switch(pTagName.ToLower())
			{
			case "color":
			case "b":
			case "i":
				return true;
			}
			
			return false;
		}
	}
}
