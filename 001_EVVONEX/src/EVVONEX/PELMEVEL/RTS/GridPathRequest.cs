using EVVONEX.Core.Math;
using EVVONEX.PELMEVEL.RTS.ProtoData;

namespace EVVONEX.PELMEVEL.RTS
{
  public sealed class GridPathRequest
  {
    public FVector2 mStartPos;     // Start Position

    // IsInRange parameters
    public FixedPointNumber SecondsPerCellMove = FixedPointNumber.One; // One second per cell worth of move time.
    public FVector2 mTargetPos;
    public ProtoUnit mProtoUnit;
    public RTSSimObject mTargetSimObject;
  }
}
