public delegate R QuerryDelegate<R>();
public delegate R QuerryDelegate<R, T>(T arg);
public delegate R QuerryDelegate<R, T1, T2>(T1 arg1, T2 arg2);

/// <summary>
/// Asks by name for a value that a registered responder gives. With several responders the last
/// one registered answers; with none the answer is default(R).
/// </summary>
public class Querry<R> : EvtBase<QuerryDelegate<R>>
{
	public static R Ask(string name)
	{
		var answer = default(R);
		foreach (var responder in Handlers(name))
			answer = responder();
		return answer;
	}
}

public class Querry<R, T1, T2> : EvtBase<QuerryDelegate<R, T1, T2>>
{
	public static R Ask(string name, T1 arg1, T2 arg2)
	{
		var answer = default(R);
		foreach (var responder in Handlers(name))
			answer = responder(arg1, arg2);
		return answer;
	}
}

public class Querry<R, T> : EvtBase<QuerryDelegate<R, T>>
{
	public static R Ask(string name, T arg)
	{
		var answer = default(R);
		foreach (var responder in Handlers(name))
			answer = responder(arg);
		return answer;
	}
}
