// Stand-in for the game's VesselType enum: what kind of craft a vessel is.
public enum VesselType
{
    Debris = 0,
    Ship = 5
}
