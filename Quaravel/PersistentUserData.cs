namespace Quaravel
{
    /// <summary>
    /// The data the SDK keeps for one user of the game, or for the anonymous player before
    /// anyone signs in (an empty identifier).
    /// </summary>
    public class PersistentUserData
    {
        private string _gameUniqueIdentifier;
        private PersistentStore _storage;

        public PersistentUserData() : this(string.Empty)
        {
        }

        public PersistentUserData(string pGameUniqueIdentifier)
        {
            _gameUniqueIdentifier = pGameUniqueIdentifier ?? string.Empty;
            _storage = PersistentStore.GetInstance("SoldeNo.UserData." + (IsAnonymous ? "anonymous" : _gameUniqueIdentifier));
        }

        public string GameUniqueIdentifier { get { return _gameUniqueIdentifier; } }

        public bool IsAnonymous { get { return _gameUniqueIdentifier.Length == 0; } }

        public PersistentStore Storage { get { return _storage; } }

        public void CopyDataFrom(PersistentUserData pOther)
        {
            _storage.CopyFrom(pOther._storage);
        }

        public void Clear()
        {
            _storage.Clear();
        }
    }
}
