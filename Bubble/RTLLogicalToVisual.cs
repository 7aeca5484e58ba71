/*
 * Reorders a label's text from logical to visual order once at start, with a leading tab added.
 */
using UnityEngine;
using NBidi;

public class RTLLogicalToVisual : MonoBehaviour
{
		// Use this for initialization
		public void Start (){
				UILabel label = GetComponent<UILabel>();
				if(label == true)
				{
						string input = "\t"+label.text;
						input=NBidi.NBidi.LogicalToVisual (input);
						label.text = input;
				}

		}
}
