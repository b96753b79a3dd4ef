// The OPC UA server that the tests and the example run against: node-opcua-server on loopback,
// with a few readable and writable variables in its own namespace (ns=1).
// Usage: node server.js [port]
const { OPCUAServer } = require("node-opcua-server");
const { DataType, VariantArrayType } = require("node-opcua-variant");

async function main() {
    const server = new OPCUAServer({ port: Number(process.argv[2] || 4840) });
    await server.initialize();
    const addressSpace = server.engine.addressSpace;
    const namespace = addressSpace.getOwnNamespace();
    const variables = [
        ["s=Temperature", DataType.Double, 21.5],
        ["s=Name", DataType.String, "robot"],
        ["s=Counts", DataType.Int32, [1, 2, 3], VariantArrayType.Array],
        ["i=1000", DataType.Int32, 1000],
        ["i=70000", DataType.Int32, 70000],
        ["g=72962B91-FA75-4AE6-8D28-B404DC7DAF63", DataType.Int32, 16],
        ["b=" + Buffer.from("opaque").toString("base64"), DataType.Int32, 6],
    ];
    for (const [nodeId, dataType, value, arrayType] of variables) {
        namespace.addVariable({
            organizedBy: addressSpace.rootFolder.objects,
            nodeId: "ns=1;" + nodeId,
            browseName: nodeId.substring(2),
            dataType: DataType[dataType],
            valueRank: arrayType ? 1 : -1,
            value: { dataType, value, arrayType },
        });
    }
    await server.start();
    console.log("OPC UA server listening on " + server.getEndpointUrl());
}

main().catch((error) => {
    console.error(error);
    process.exit(1);
});
