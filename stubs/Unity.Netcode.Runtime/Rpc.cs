// Stand-in for the RPC machinery that Netcode's code generation writes into a NetworkBehaviour: the
// send calls, the execute stage and the table of receive handlers. A ClientRpc sent from the host runs
// its registered handler here at once, in the Execute stage, as the host is a client too.
using System.Runtime.CompilerServices;
using System;
using System.Collections.Generic;
using Unity.Collections;

namespace Unity.Netcode
{
    public enum RpcDelivery
    {
        Unreliable,
        Reliable,
    }

    public struct ClientRpcSendParams
    {
        public IReadOnlyList<ulong> TargetClientIds;
        public NativeArray<ulong>? TargetClientIdsNativeArray;
    }

    public struct ClientRpcParams
    {
        public ClientRpcSendParams Send;
    }

    public struct __RpcParams { }

    // Where a universal RPC goes by default.
    public enum SendTo
    {
        Owner,
        NotOwner,
        Server,
        NotServer,
        Me,
        NotMe,
        Everyone,
        ClientsAndHost,
        SpecifiedInParams,
    }

    // An RPC's explicit target; Netcode's targets are its subclasses, told apart by their class names.
    public abstract class BaseRpcTarget { }

    public struct RpcSendParams
    {
        public BaseRpcTarget Target;
    }

    public struct RpcParams
    {
        public RpcSendParams Send;
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class RpcAttribute : Attribute
    {
        public struct RpcAttributeParams
        {
        }

        public RpcAttribute(SendTo target) { }
    }

    public delegate void RpcReceiveHandler(NetworkBehaviour behaviour, FastBufferReader reader, __RpcParams parameters);

    public abstract partial class NetworkBehaviour
    {
        protected enum __RpcExecStage
        {
            Send,
            Execute,
        }

        protected __RpcExecStage __rpc_exec_stage;

        // Receive handlers by behaviour type and RPC id, filled by each type's registration.
        protected static readonly Dictionary<Type, Dictionary<uint, RpcReceiveHandler>> __rpc_func_table =
            new Dictionary<Type, Dictionary<uint, RpcReceiveHandler>>();

        protected FastBufferWriter __beginSendClientRpc(uint rpcMethodId, ClientRpcParams clientRpcParams, RpcDelivery rpcDelivery)
            => new FastBufferWriter(256, Allocator.Temp, 1 << 20);

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void __endSendClientRpc(ref FastBufferWriter bufferWriter, uint rpcMethodId, ClientRpcParams clientRpcParams, RpcDelivery rpcDelivery)
        {
            if (NetworkManager != null && NetworkManager.IsClient)
            {
                Receive(rpcMethodId, bufferWriter.ToArray());
            }
        }

        // A universal RPC from the host: every target but the server alone includes the host's own client.
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void __endSendRpc(ref FastBufferWriter bufferWriter, uint rpcMethodId, RpcParams rpcParams, RpcAttribute.RpcAttributeParams attributeParams,
            SendTo defaultTarget, RpcDelivery rpcDelivery)
        {
            if (NetworkManager != null && NetworkManager.IsClient && defaultTarget != SendTo.NotMe && defaultTarget != SendTo.NotServer)
            {
                Receive(rpcMethodId, bufferWriter.ToArray());
            }
        }

        // Runs the handler registered for this RPC on this behaviour, with the sent bytes.
        private void Receive(uint rpcMethodId, byte[] payload)
        {
            for (Type type = GetType(); type != null; type = type.BaseType)
            {
                if (__rpc_func_table.TryGetValue(type, out var handlers) && handlers.TryGetValue(rpcMethodId, out RpcReceiveHandler handler))
                {
                    using var reader = new FastBufferReader(payload, Allocator.Temp);
                    handler(this, reader, default);
                    return;
                }
            }
        }
    }

    // Netcode's variable-length integers: zig-zag, then seven bits a byte.
    public static class BytePacker
    {
        public static void WriteValueBitPacked(FastBufferWriter writer, int value)
        {
            uint zigzag = (uint)((value << 1) ^ (value >> 31));
            do
            {
                byte b = (byte)(zigzag & 0x7F);
                zigzag >>= 7;
                writer.WriteValueSafe((byte)(zigzag != 0 ? b | 0x80 : b));
            } while (zigzag != 0);
        }
    }

    public static class ByteUnpacker
    {
        public static void ReadValueBitPacked(FastBufferReader reader, out int value)
        {
            uint zigzag = 0;
            int shift = 0;
            byte b;
            do
            {
                reader.ReadValueSafe(out b);
                zigzag |= (uint)(b & 0x7F) << shift;
                shift += 7;
            } while ((b & 0x80) != 0);
            value = (int)(zigzag >> 1) ^ -(int)(zigzag & 1);
        }
    }
}
