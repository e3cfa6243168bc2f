// Stand-in for the Perseus stitch manager's parameters: the command line a started service gets.
namespace Rendario.Applications.Perseus.StitchManager
{
    public class StitchParameters
    {
        public string CmdArguments { get; set; }
    }
}
