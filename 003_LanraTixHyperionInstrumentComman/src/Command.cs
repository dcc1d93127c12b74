using Features = LanraTix.Hyperion.Features;

namespace LanraTix.Hyperion.Instrument.Commanding
{
    /// <summary>
    /// A named command with its handler, its help group and the conditions a manager checks before
    /// registering it. CommandManager matches Name without regard to case.
    /// </summary>
    public class Command
    {
        /// <summary>
        /// The named flags after requiredFeatures come from other versions of this constructor.
        /// Those that say who may see the command (canReturnValue in place of exposeToUser,
        /// exposeToUI, internalCommand, isHidden) decide ExposeToUser; the others change nothing.
        /// </summary>
        public Command(string name, string description, CommandDelegate commandDelegate, string group, bool exposeToUser = false, bool binaryTransferRequired = false, Features requiredFeatures = Features.None,
                       bool? canReturnValue = null, bool exposeToUI = true, bool internalCommand = false, bool isHidden = false,
                       bool isVersioned = false, bool isConfigurable = false, bool isPersistent = false,
                       bool addPaddingToSmallResponses = false, bool adjustReturnValueToLongValue = false)
        {
            Name = name;
            Description = description;
            Group = group;
            Execute = commandDelegate;
            // A non-null canReturnValue replaces exposeToUser. exposeToUI false, internalCommand
            // or isHidden hides the command whatever the other flags say. Example: exposeToUser
            // true with isHidden true gives false.
            ExposeToUser = (canReturnValue ?? exposeToUser) && exposeToUI && !internalCommand && !isHidden;
            RequiredFeatures = requiredFeatures;
            BinaryTransferRequired = binaryTransferRequired;
        }

        internal string Name { get; private set; }
        internal string Description { get; private set; }
        internal string Group { get; private set; }
        internal bool ExposeToUser { get; private set; }
        internal Features RequiredFeatures { get; private set; }
        internal bool BinaryTransferRequired { get; private set; }
        internal CommandDelegate Execute { get; private set; }
    }
}
