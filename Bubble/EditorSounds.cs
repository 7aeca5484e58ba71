/// <summary>
/// Groups EditorSoundNames values into fixed sequences for dialogue parts: two intro parts, a first
/// outro part, and two alternative second outro parts named die and live. Within each array, the
/// order follows the part numbering. Every member is static, and the instance constructor does
/// nothing. Because the arrays are static readonly, the references cannot change, but their
/// elements can.
/// </summary>
public class EditorSounds {
	
	public EditorSounds () {}
	
	//INITIAL DIALOGUE
	public static readonly EditorSoundNames[] Intro1 = new EditorSoundNames[]{
		EditorSoundNames.EditorIntroPart1_1,
		EditorSoundNames.EditorIntroPart1_2,
		EditorSoundNames.EditorIntroPart1_3,
		EditorSoundNames.EditorIntroPart1_4,
		EditorSoundNames.EditorIntroPart1_5,
		EditorSoundNames.EditorIntroPart1_6,
		EditorSoundNames.EditorIntroPart1_7,
		EditorSoundNames.EditorIntroPart1_8,
		EditorSoundNames.EditorIntroPart1_9,
		EditorSoundNames.EditorIntroPart1_10
	};
	/// <summary>
	/// Eight entries for the second intro part.
	/// </summary>
	public static readonly EditorSoundNames[] Intro2 = new EditorSoundNames[]{
		EditorSoundNames.EditorIntroPart2_1,
		EditorSoundNames.EditorIntroPart2_2,
		EditorSoundNames.EditorIntroPart2_3,
		EditorSoundNames.EditorIntroPart2_4,
		EditorSoundNames.EditorIntroPart2_5,
		EditorSoundNames.EditorIntroPart2_6,
		EditorSoundNames.EditorIntroPart2_7, 
		EditorSoundNames.EditorIntroPart2_8
	};
	
	//OUTRO DIALOGUE
	public static readonly EditorSoundNames[] Outro1 = new EditorSoundNames[]{ 
		EditorSoundNames.EditorOutroPart1_1,
		EditorSoundNames.EditorOutroPart1_2,
		EditorSoundNames.EditorOutroPart1_3,
		EditorSoundNames.EditorOutroPart1_4,
		EditorSoundNames.EditorOutroPart1_5,
		EditorSoundNames.EditorOutroPart1_6,
		EditorSoundNames.EditorOutroPart1_7,
		EditorSoundNames.EditorOutroPart1_8,
		EditorSoundNames.EditorOutroPart1_9
	};
	/// <summary>
	/// Five entries, parallel to OutroLive; the two are alternatives for the same second outro
	/// part.
	/// </summary>
	public static readonly EditorSoundNames[] OutroDie = new EditorSoundNames[]{ 
		EditorSoundNames.EditorOutroPart2_die1,
		EditorSoundNames.EditorOutroPart2_die2,
		EditorSoundNames.EditorOutroPart2_die3,
		EditorSoundNames.EditorOutroPart2_die4,
		EditorSoundNames.EditorOutroPart2_die5
	};
	public static readonly EditorSoundNames[] OutroLive = new EditorSoundNames[]{
		EditorSoundNames.EditorOutroPart2_live1,
		EditorSoundNames.EditorOutroPart2_live2,
		EditorSoundNames.EditorOutroPart2_live3,
		EditorSoundNames.EditorOutroPart2_live4,
		EditorSoundNames.EditorOutroPart2_live5
	};

}
