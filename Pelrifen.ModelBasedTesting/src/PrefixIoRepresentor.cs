/*
 * Reads the IO direction from a label's first character: "!" marks an output, "?" marks an input,
 * and anything else, the empty label included, is internal. The prefix is stripped from the stored
 * label. ActionToString puts the prefix back, so "?nmt_reset_node" round-trips, and it prints
 * Quiescence as \delta.
 */
using System;

namespace Pelrifen.ModelBasedTesting {
    public class PrefixIoRepresentor : AbstractIoRepresentor {

        public override Action GetActionFrom(string action) {
            // Substring(1) removes only the prefix, so "!sw_changed_connected" gives the Output
            // label sw_changed_connected.
            if (action.StartsWith("!", StringComparison.CurrentCulture)) {
                return new Action(action.Substring(1), IoType.Output);
            }
            if (action.StartsWith("?", StringComparison.CurrentCulture)) {
                return new Action(action.Substring(1), IoType.Input);
            }
            return new Action(action, IoType.Internal);
        }

        public override bool IsInputAction(string action) {
            return action.StartsWith("?", StringComparison.CurrentCulture);
        }

        public override bool IsOutputAction(string action) {
            return action.StartsWith("!", StringComparison.CurrentCulture);
        }

        public override string ActionToString(Action action) {
            if(action is Quiescence) {
                return "\\delta";
            }
            switch (action.IoType) {
                case IoType.Input:
                    return "?" + action.Label;
                case IoType.Output:
                    return "!" + action.Label;
                default:
                    return action.Label;
            }
        }
    }
}
