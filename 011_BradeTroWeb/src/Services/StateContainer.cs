/*
 * Holds the signed-in flag and user name for every component that shares the instance, and
 * announces changes through OnAuthStateChanged.
 */
namespace BradeTro.Web.Services
{
    public class StateContainer
    {
        private bool _isAuthenticated = false;
        private string _username = string.Empty;

        public event Action? OnAuthStateChanged;

        public bool IsAuthenticated
        {
            get => _isAuthenticated;
            // Assigning through the property setters changes state without raising
            // OnAuthStateChanged; only SetAuthenticated and SetUnauthenticated notify subscribers.
            set => _isAuthenticated = value;
        }

        public string Username
        {
            get => _username;
            set => _username = value;
        }

        public void SetAuthenticated(string username)
        {
            _isAuthenticated = true;
            _username = username;
            OnAuthStateChanged?.Invoke();
        }

        public void SetUnauthenticated()
        {
            _isAuthenticated = false;
            // Sign-out resets the name to empty rather than null, so readers of Username need no
            // null check.
            _username = string.Empty;
            OnAuthStateChanged?.Invoke();
        }
    }
}
