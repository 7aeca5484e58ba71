/*
 * Names the four sides of a node; values count down clockwise from Left.
 */
using UnityEngine;


namespace NodeEditorFramework 
{
    public enum NodeSide {Left = 4, Top = 3, Right = 2, Bottom = 1}
}
