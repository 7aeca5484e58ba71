/*
 * Starts the level presentation by dispatching StartLevel on enter and performs next when
 * presentationEnds arrives; the listener is removed on exit.
 */
namespace ApplicationFlowStates {

public class StateGamePlayPresentation : State 
{
	public Transition next;
	
	public StateGamePlayPresentation(StateMachine machine, string name) : base(machine, name) { }

	protected override void OnEnter()
	{
		base.OnEnter();
		
		EvtBase<EvtDelegate>.Register("presentationEnds", OnPresentationEnd);
		
		Evt.Dispatch("StartLevel");
	}
	
	protected override void OnExit()
	{
		EvtBase<EvtDelegate>.Unregister("presentationEnds", OnPresentationEnd);
		
		base.OnExit();
	}
	
	private void OnPresentationEnd()
	{
		next.Perform();
	}
}

}
