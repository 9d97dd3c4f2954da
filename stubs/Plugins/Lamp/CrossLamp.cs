// Stand-in for Lamp.Plugin (the camera flash used as a torch), written from the app's caller
// (ClassSharedCode.SetFlashIcon). It keeps whether the lamp is on.
using Lamp.Plugin.Abstractions;

namespace Lamp.Plugin
{
    public static class CrossLamp
    {
        public static ILamp Current { get; } = new LampImplementation();
    }

    internal class LampImplementation : ILamp
    {
        public bool IsOn { get; private set; }

        public void TurnOn()
        {
            IsOn = true;
        }

        public void TurnOff()
        {
            IsOn = false;
        }
    }
}

namespace Lamp.Plugin.Abstractions
{
    public interface ILamp
    {
        void TurnOn();

        void TurnOff();
    }
}
