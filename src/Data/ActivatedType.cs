/*
 * Declares three plain enums for activation type, scenario and duration choices; each numbers its
 * members from zero in declaration order.
 */
using Windows.ApplicationModel.Activation;

namespace EasyConnectManager.Data
{
    public enum ActivationTypeOption
    {
        Foreground,
        Background,
        Protocol,
        System
    }

    public enum ScenarioOption
    {
        Default,
        Alarm,
        Reminder,
        IncomingCall
    }

    public enum DurationOption
    {
        Short,
        Long
    }
}
