// Stand-in for the host automation program: the runner (the start). Written for this project.
namespace AutoMate.Plugins
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            return 0;
        }
    }
}
