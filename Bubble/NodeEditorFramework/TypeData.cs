/*
 * Declares the connection drawing styles and what each connection type supplies: identifier, type,
 * colour and knob textures.
 */
using UnityEngine;
using System;

namespace NodeEditorFramework 
{
	public enum ConnectionDrawMethod { Bezier, StraightLine }

	public interface IConnectionTypeDeclaration 
	{
		string Identifier { get; }
		Type Type { get; }
		Color Color { get; }
		string InKnobTex { get; }
		string OutKnobTex { get; }
	}
}
