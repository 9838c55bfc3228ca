// Stand-in for TerminalFormatter's moons page: TerminalFormatter.Nodes.Moons draws the catalogue from
// StartOfRound's levels, with a blank line after every third moon (a literal 3, as it ships).
using System.Runtime.CompilerServices;
using System.Text;

namespace TerminalFormatter.Nodes
{
    public class Moons
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public string GetNodeText(TerminalNode node)
        {
            var text = new StringBuilder(node.displayText);
            var levels = StartOfRound.Instance.levels;
            for (int i = 0; i < levels.Length; i++)
            {
                text.Append("* " + levels[i].PlanetName + "  " + levels[i].riskLevel + "\n");
                if ((i + 1) % 3 == 0) text.Append("\n");
            }
            return text.ToString();
        }
    }
}
