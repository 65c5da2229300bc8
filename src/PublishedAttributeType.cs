namespace Syrofen.Water.OPCResultsPublishing
{
    /// <summary>
    /// The model result that an OPC publishing record sends to its tag. The members follow the
    /// order of the switch in OPCPublishingItem.GetResultFieldNameFromResultAttribute.
    /// </summary>
    public enum PublishedAttributeType
    {
        None = 0,
        TankHGL,
        NodeHGL,
        NodePressure,
        PipeFlow,
        PipeVelocity,
        PumpDischargePressure,
        PumpFlow,
        PumpHead,
        PumpSpeed,
        PumpStatus,
        ValveStatus,
        PressureSetting,
        FlowSetting,
        RelativeClosure,
        PumpSuctionPressure,
        TankInFlow,
        ReservoirInFlow,
        TankOutFlow,
        ReservoirOutFlow,
        TankLevel,
        ValveFlow,
        ValveFromPressure,
        ValveToPressure,
        NodeDemand,
        NodeAge,
        TankAge,
        NodeConcentration,
        TankConcentration,
        NodeTrace,
        TankTrace,
        DateTime
    }
}
