namespace EVTAREL.Screencast.Capture
{
    /// <summary>Coordenadas normalizadas [0,1].</summary>
    public readonly record struct NormalizedPoint(double X, double Y);
}
