// The start (does Unity's part): comes with issue 6.
public static class Program
{
    public static int Main(string[] args) { return 0; }
}
