namespace ChestNetwork.Core.Filling
{
    public sealed class SlotFill
    {
        internal SlotFill(FillTarget target, FillPlan plan)
        {
            Target = target;
            Plan = plan;
        }

        public FillTarget Target { get; }
        public FillPlan Plan { get; }

        /// <summary>True when the slot would not be brought to its capacity.</summary>
        public bool IsShort => Plan.Status == FillStatus.Partial || Plan.Status == FillStatus.NothingAvailable;
    }
}
