using Features = LanraTix.Hyperion.Features;

namespace LanraTix.Hyperion.Instrument.Commanding
{
    public class Command
    {
        public Command(string name, string description, CommandDelegate commandDelegate, string group, bool exposeToUser = false, bool binaryTransferRequired = false, Features requiredFeatures = Features.None)
        {
            Name = name;
            Description = description;
            Group = group;
            Execute = commandDelegate;
            ExposeToUser = exposeToUser;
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
