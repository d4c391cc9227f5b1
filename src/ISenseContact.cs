namespace Cinder
{
    /// A proximity-sensing component that can drop its sense registration.
    public interface ISenseContact
    {
        /// Clears the component's sense registration.
        void UnregisterSenseContact();
    }
}
