/*
 * Processor details sent over XML-RPC, also marked Serializable. With MappingAction.Ignore,
 * members missing from an incoming XML-RPC struct raise no error.
 */
using CookComputing.XmlRpc;
using System;

namespace Garmevan.StoragePlatform.Common.Structs
{
  [XmlRpcMissingMapping(MappingAction.Ignore)]
  [Serializable]
  public struct Processor
  {
    public string Architecture;

    public int Count;

    public string Identifier;

    public bool IsWOW64;

    public bool Virtualised;

    public bool AESNI;
  }
}
