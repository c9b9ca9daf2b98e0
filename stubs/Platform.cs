// Stand-in for Platform, the operating system's now-playing and media controls, a host that is not
// here: it only keeps the state it is given, for the host to read.
public static class Platform
{
    public static bool IsPlaying { get; private set; }
    public static string PlayName { get; private set; }
    public static string TrackTitle { get; private set; }
    public static string TrackArtist { get; private set; }
    public static string TrackImage { get; private set; }

    public static void SetPlay(string name)
    {
        IsPlaying = true;
        PlayName = name;
    }

    public static void SetStop()
    {
        IsPlaying = false;
    }

    public static void SetTrackTitle(string title) { TrackTitle = title; }

    public static void SetTrackArtist(string artist) { TrackArtist = artist; }

    public static void SetTrackImage(string imagePath) { TrackImage = imagePath; }
}
