// Stand-in for the game's AvailablePart: a part type's identity (config name and shown title).
public class AvailablePart
{
    public string name;
    public string title;

    public AvailablePart(string name, string title)
    {
        this.name = name;
        this.title = title;
    }
}
