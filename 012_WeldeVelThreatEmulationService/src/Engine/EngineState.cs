namespace WeldeVel.ThreatEmulation.Service.Engine
{
    public static class EngineState
    {
        public enum StateEnum { Off, ShuttingDown, Initializing, Paused, Warning, Running }
    }
}
