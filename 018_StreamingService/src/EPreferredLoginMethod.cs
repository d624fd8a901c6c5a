/*
 * Login method a service is configured for, or None when neither applies.
 */
namespace StreamingService
{
    public enum EPreferredLoginMethod
    {
        None,
        OAuth,
        UsernamePassword
    }
}
