/*
 * A MessageBox subclass that adds no members of its own.
 */
using EVVONEX.PELMEVEL.RTS.ProtoData;

public class ServerMessageBox : MessageBox
{
}
