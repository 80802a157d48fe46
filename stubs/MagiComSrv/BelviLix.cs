// Stand-in for the interop assembly of the BelviLix automation server (MagiComSrv.BelviLix),
// which is generated from the server's type library and cannot be had here. It carries only the
// interface, with the methods the plug-in calls in the forms it calls them; no server stands
// behind it, so an attach by ProgID finds nothing.
namespace MagiComSrv
{
    /// <summary>
    /// The automation object of a running BelviLix. Every method returns a status: 0 or above for
    /// success, below 0 for an error whose text getLastError gives.
    /// </summary>
    public interface BelviLix
    {
        int getVersion();

        string getLastError();

        int getPartAtt(string PartHandle, string AttName, out string AttrValue);

        int setPartAtt(string PartHandle, string AttName, string AttrValue);

        int getPartAttPoint(string PartHandle, string AttName, out double x, out double y, out double z);

        int setPartAttPoint(string PartHandle, string AttName, double x, double y, double z);

        int getPartAttDouble(string PartHandle, string AttName, out double AttrValue);

        int setPartAttDouble(string PartHandle, string AttName, double AttrValue);

        int createPart(string XmlParams, out string PartHandle);

        int selectPart(string XmlParams, out string HandleList);

        int createConnectionStub(string XmlParams, out string PartHandle);

        int setBinVariableSize(int IVar, int SizeInBytes);

        int setBinVariableData(int IVar, int OffsetInBytes, string HexData);

        int freeBinVariable(int IVar);

        int manageProductData(string XmlParams);

        int erasePart(string XmlParams);

        int movePart(string XmlParams);

        int manageCalculationDatabase(string XmlParams, out string XMLResults);

        int selectProduct(string XmlParams);

        int calculate(string XmlParams);
    }
}
