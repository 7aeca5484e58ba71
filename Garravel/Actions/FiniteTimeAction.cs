/*
 * Adds a duration to BaseAction, plus a virtual interval whose base version always returns zero
 * and whose setter does nothing. Clean's reset of interval therefore only takes effect in
 * subclasses that override it, such as ActionInterval.
 */
namespace Garravel
{
    public abstract class FiniteTimeAction : BaseAction
    {
        protected FiniteTimeAction( float _duration )
        {
            duration = _duration;
        }
        
        public virtual float interval
        {
            get { return 0f; }
            protected set {}
        }

        public float duration
        {
            get; set;
        }
        
        public override void Clean()
        {
            base.Clean();
            interval = 0f;
            duration = 0f;
        }

        protected virtual void Init( float _duration )
        {
            base.Init();
            duration = _duration;
        }
    }
}
