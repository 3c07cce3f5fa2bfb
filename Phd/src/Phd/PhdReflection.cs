/*
 * Builds, once per process, the protobuf reflection descriptor that describes this namespace's
 * enums and messages and links each one to its generated C# type. A static constructor decodes an
 * embedded Base64 blob holding the serialized file description. It then hands those bytes to the
 * protobuf runtime, together with the descriptors of the two well-known files it depends on and a
 * table of C# types, parsers and property names. The resulting FileDescriptor is cached in a
 * private static field and exposed read-only through Descriptor. Callers need no set-up call,
 * because the first touch of the class triggers the whole build.
 */
#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
using ctx = global::Grpc.Core;
namespace Phd {

/// <summary>Holder for reflection information generated from protos/Phd.proto</summary>
public static class PhdReflection {

  #region Descriptor
  /// <summary>File descriptor for protos/Phd.proto</summary>
  public static pbr::FileDescriptor Descriptor {
    // Reading this property is what first runs the static constructor, so the value returned is
    // already populated and is the same instance on every call, which keeps reference comparisons
    // against it stable. If that constructor threw, every later access here rethrows a
    // TypeInitializationException instead of returning null, and the class stays unusable for the
    // life of the process.
    get { return descriptor; }
  }
  /// <summary>
  /// Assigned in exactly one place, the static constructor, and never changed afterwards; because
  /// the field is private, nothing outside this class can reassign it. The CLR's
  /// type-initialization lock makes other threads wait until that assignment has finished before
  /// they can read it.
  /// </summary>
  private static pbr::FileDescriptor descriptor;

  /// <summary>
  /// Runs at most once, before the first access to any static member of the class, and the CLR
  /// serializes it across threads, so concurrent first calls to Descriptor wait rather than race.
  /// All the decoding and linking happens here, so a damaged blob or a type table that does not
  /// match it shows up as an exception on the first use of the class, not at compile time.
  /// </summary>
  static PhdReflection() {
    // string.Concat joins the literal pieces in the order listed, and Convert.FromBase64String
    // turns the joined text into the raw bytes of the serialized file description. Reordering,
    // dropping or editing any piece changes those bytes. A total length that is not a multiple of
    // four, or a character outside the Base64 alphabet, throws FormatException, which aborts type
    // initialization.
    byte[] descriptorData = global::System.Convert.FromBase64String(
        string.Concat(
          "ChBwcm90b3MvUGhkLnByb3RvEgNwaGQaG2dvb2dsZS9wcm90b2J1Zi9lbXB0",
          "eS5wcm90bxoeZ29vZ2xlL3Byb3RvYnVmL3dyYXBwZXJzLnByb3RvIhgKB0hS",
          "ZXN1bHQSDQoFc2NvZGUYASABKBEiYQoRQWdlbnRSZWdpc3RyYXRpb24SDgoG",
          "c29ja2V0GAEgASgJEgsKA3BpZBgCIAEoBRIMCgR1c2VyGAMgASgJEhAKCGlz",
          "YWN0aXZlGAQgASgIEg8KB2NvbnRleHQYBSABKAkiQAoRTG9nZ2luZ1BhcmFt",
          "ZXRlcnMSHAoFbGV2ZWwYASABKA4yDS5waGQuTG9nTGV2ZWwSDQoFZmxhZ3MY",
          "AiABKAQifAoaUGVybWlzc2lvblRvQ29ubmVjdE1lc3NhZ2USDwoHZ3JhbnRl",
          "ZBgBIAEoCBITCgthcHBsaWNhdGlvbhgCIAEoCRIPCgdnYXRld2F5GAMgASgJ",
          "EhIKCnBlcm1pc3Npb24YBCABKAUSEwoLdGltZW91dHNlY3MYBSABKAUibwoR",
          "U2Vzc2lvblBhcmFtZXRlcnMSEAoIcHJvdG9jb2wYASABKAkSDwoHc3RhdGlv",
          "bhgCIAEoCRIPCgdnYXRld2F5GAMgASgJEhUKDXdvcmtzdGF0aW9uSUQYBCAB",
          "KAkSDwoHaG9zdFBJThgFIAEoCSIgCgxTZXR0aW5nc0pzb24SEAoIc2V0dGlu",
          "Z3MYASABKAkiUQocU2V0dGluZ3NDb250ZXh0Q2xpZW50TWVzc2FnZRIPCgdj",
          "b250ZXh0GAEgASgJEhAKCHNldHRpbmdzGAIgASgJEg4KBnNvY2tldBgDIAEo",
          "CSJXChxTZXR0aW5nc0NvbnRleHRTZXJ2ZXJNZXNzYWdlEg8KB2NvbnRleHQY",
          "ASABKAkSFQoNd29ya3N0YXRpb25JRBgCIAEoCRIPCgdob3N0UElOGAMgASgJ",
          "IoABChJUZXN0R2F0ZXdheU1lc3NhZ2USEAoIcHJvdG9jb2wYASABKAkSDwoH",
          "Z2F0ZXdheRgCIAEoCRIPCgdoUmVzdWx0GAMgASgFEg8KB21lc3NhZ2UYBCAB",
          "KAkSFQoNY2VydEVycm9ySnNvbhgFIAEoCRIOCgZzb2NrZXQYBiABKAkiOQoW",
          "U3RhdHVzUmVwb3J0aW5nTWVzc2FnZRIRCglldmVudENvZGUYASABKAUSDAoE",
          "aW5mbxgCIAEoCSLaAQoTZ1JQQ1VzZXJNb2RlUHJvZmlsZRILCgNrZXkYASAB",
          "KAkSEwoLZGVzY3JpcHRpb24YAiABKAkSEQoJaW1hZ2VUeXBlGAMgASgFEhQK",
          "DGltYWdlUXVhbGl0eRgEIAEoBRIiChpmb3JlZ3JvdW5kUG9sbGluZ0ZyZXF1",
          "ZW5jeRgFIAEoBRIiChpiYWNrZ3JvdW5kUG9sbGluZ0ZyZXF1ZW5jeRgGIAEo",
          "BRIYChBjYXB0dXJlRnJlcXVlbmN5GAcgASgFEhYKDmJhbmR3aWR0aExpbWl0",
          "GAggASgFIpIBChRnUlBDQ2FwdHVyaW5nUHJvZmlsZRILCgNrZXkYASABKAkS",
          "KQoHcHJvZmlsZRgCIAEoCzIYLnBoZC5nUlBDVXNlck1vZGVQcm9maWxlEi0K",
          "CWltYWdlVHlwZRgDIAEoDjIaLnBoZC5nUlBDVXNlck1vZGVJbWFnZVR5cGUS",
          "EwoLY29tcHJlc3Npb24YBCABKAUiQgoYZ1JQQ1Byb2Nlc3NNZXNzYWdlUmVz",
          "dWx0EiYKBnJlc3VsdBgBIAEoDjIWLnBoZC5nUlBDcHJ4Y2FwX2Vycm9ycyIm",
          "ChJnUlBDQWN0dWFsUHJvdG9jb2wSEAoIcHJvdG9jb2wYASABKAUiOAoaUGhz",
          "U2VydmljZUNvbnN0cnVjdE1lc3NhZ2USGgoSc2NyZWVuX2J1ZmZlcl9zaXpl",
          "GAEgASgFIl0KGkJlZ2luRGlzcGxheUNhcHR1cmVNZXNzYWdlEioKB3Byb2Zp",
          "bGUYASABKAsyGS5waGQuZ1JQQ0NhcHR1cmluZ1Byb2ZpbGUSEwoLd2FrZV9z",
          "Y3JlZW4YAiABKAgiYAocUHJvY2Vzc0Rpc3BsYXlDYXB0dXJlTWVzc2FnZRIO",
          "CgZidWZmZXIYASABKAwSDQoFc2hpZnQYAiABKAUSDAoEc2l6ZRgDIAEoBRIT",
          "CgtoZWFkZXJfc2l6ZRgEIAEoBSIoChFTY3JlZW5EYXRhUmVxdWVzdBITCgti",
          "dWZmZXJfc2l6ZRgBIAEoBSJZChFTY3JlZW5EYXRhTWVzc2FnZRIoCgZvcGNv",
          "ZGUYASABKA4yGC5waGQuZ1JQQ3ByeGNhcF9vcGNvZGVfdBIMCgRzaXplGAIg",
          "ASgFEgwKBGRhdGEYAyABKAwiowEKE1N0YXR1c1VwZGF0ZU1lc3NhZ2USIQoF",
          "c3RhdGUYASABKA4yEi5waGQuZ1JQQ0hvc3RTdGF0ZRImCgdzaGFyaW5nGAIg",
          "ASgOMhUucGhkLmdSUENTaGFyaW5nU3RhdGUSMAoJcmVwb3J0aW5nGAMgASgO",
          "Mh0ucGhkLmdSUENTdGF0dXNSZXBvcnRpbmdTdGF0ZRIPCgd3YWl0aW5nGAQg",
          "ASgIIjYKF1VzZXJOb3RpZmljYXRpb25NZXNzYWdlEg0KBXRpdGxlGAEgASgJ",
          "EgwKBHRleHQYAiABKAkimAIKElZpZXdlckpvaW50TWVzc2FnZRIPCgdnYXRl",
          "d2F5GAEgASgJEhMKC2FwcElkSXNHdWlkGAIgASgIEhEKCWFwcElkX0k2NBgD",
          "IAEoAxISCgphcHBJZF9HdWlkGAQgASgMEhEKCXR5cGVGbGFncxgFIAEoBRIN",
          "CgV3a3NJZBgGIAEoDBIRCglwcm9jZXNzSWQYByABKAwSEwoLZGlzcGxheU5h",
          "bWUYCCABKAkSGQoRYXV0aGVudGljYXRlZE5hbWUYCSABKAkSEAoIcHJvdG9j",
          "b2wYCiABKAkSDwoHYWRkcmVzcxgLIAEoCRItCgdhcHBUeXBlGAwgASgOMhwu",
          "cGhkLmdSUENIb3N0QXBwbGljYXRpb25UeXBlIlIKFkZ5aU1lZENvbnRyb2xJ",
          "ZE1lc3NhZ2USEQoJY29udHJvbElkGAEgASgDEhUKDWNvbnRyb2xJZEd1aWQY",
          "AiABKAwSDgoGaXNHdWlkGAMgASgIIqkBCiRDbGllbnRBcHBsaWNhdGlvbkRp",
          "c2Nvbm5lY3RlZE1lc3NhZ2USLQoHYXBwVHlwZRgBIAEoDjIcLnBoZC5nUlBD",
          "SG9zdEFwcGxpY2F0aW9uVHlwZRIZChFhdXRoZW50aWNhdGVkTmFtZRgCIAEo",
          "CRIPCgdhZGRyZXNzGAMgASgJEhEKCXByb2Nlc3NJZBgEIAEoDBITCgtkaXNw",
          "bGF5TmFtZRgFIAEoCSIoChZTZXR0aW5nc0NoYW5nZWRNZXNzYWdlEg4KBmRp",
          "c3BJRBgBIAEoBSJqChNQbGF0Zm9ybUluZm9NZXNzYWdlEhEKCW9TVmVyc2lv",
          "bhgBIAEoCRIUCgxob3N0VmVyTWFqb3IYAiABKAUSFAoMaG9zdFZlck1pbm9y",
          "GAMgASgFEhQKDGhvc3RWZXJCdWlsZBgEIAEoBSKGAQoNZ1JQQ0Zvcm1hdEV0",
          "YxIOCgZmb3JtYXQYASABKAUSDAoEbmFtZRgCIAEoCRIOCgZhc3BlY3QYAyAB",
          "KAUSDQoFdHltZWQYBCABKAUSDAoEc2l6ZRgFIAEoBRIMCgRkYXRhGAYgASgM",
          "Eg0KBWluZGV4GAcgASgFEg0KBWxvY2FsGAggASgIIjUKDmdSUENEYXRhT2Jq",
          "ZWN0EiMKB2Zvcm1hdHMYASADKAsyEi5waGQuZ1JQQ0Zvcm1hdEV0YyIyChJn",
          "UlBDRmlsZVN5c3RlbUluZm8SDAoEbmFtZRgBIAEoCRIOCgZsZW5ndGgYAiAB",
          "KAMiHAoOZ1JQQ0ZpbGVTdHJlYW0SCgoCaWQYASABKA0iUAoVRmlsZVN0cmVh",
          "bVJlYWRNZXNzYWdlEiMKBnN0cmVhbRgBIAEoCzITLnBoZC5nUlBDRmlsZVN0",
          "cmVhbRISCgpidWZmZXJTaXplGAIgASgNIi0KD0ZpbGVEYXRhTWVzc2FnZRIM",
          "CgRzaXplGAEgASgFEgwKBGRhdGEYAiABKAwqRgoITG9nTGV2ZWwSDQoJTGV2",
          "ZWxOb25lEAASCQoFRXJyb3IQARILCgdXYXJuaW5nEAISCAoESW5mbxADEgkK",
          "BURlYnVnEAQqrgEKFWdSUENVc2VyTW9kZUltYWdlVHlwZRIYChRpbWFnZXR5",
          "cGVVTlNQRUNJRklFRBAAEhEKDWltYWdldHlwZUpQRUcQARIUChBpbWFnZXR5",
          "cGVIRFBob3RvEAISFQoRaW1hZ2V0eXBlSlBFRzIwMDAQAxIUChBpbWFnZXR5",
          "cGVIZXh0aWxlEAQSEAoMaW1hZ2V0eXBlQk1QEAUSEwoPaW1hZ2V0eXBlQk1Q",
          "WE9SEAYqkwEKE2dSUENwcnhjYXBfb3Bjb2RlX3QSEgoOUFJYQ0FQX09QX05P",
          "TkUQABITCg9QUlhDQVBfT1BfRVJST1IQARIYChRQUlhDQVBfT1BfQ0hFQ0tQ",
          "T0lOVBACEhkKFVBSWENBUF9PUF9TQ1JFRU5fREFUQRADEh4KGlBSWENBUF9P",
          "UF9TQ1JFRU5fQ09NUExFVEVEEAQqiwEKEWdSUENwcnhjYXBfZXJyb3JzEhMK",
          "D1BSWENQQV9FUlJfTk9ORRAAEhYKEVBSWENBUF9FUlJfU1lTVEVNEOkHEhkK",
          "FFBSWENBUF9FUlJfQ0FQVFVSSU5HEOoHEhYKEVBSWENBUF9FUlJfQ0xPU0VE",
          "EOsHEhYKEVBSWENBUF9CQURfUEFSQU1TEOwHKncKDWdSUENIb3N0U3RhdGUS",
          "EwoPc3RhdGVOb3RSdW5uaW5nEAASGAoUc3RhdGVSdW5uaW5nRGlzYWJsZWQQ",
          "ARIcChhzdGF0ZVJ1bm5pbmdOb3RDb25uZWN0ZWQQAhIZChVzdGF0ZVJ1bm5p",
          "bmdDb25uZWN0ZWQQAyovChBnUlBDU2hhcmluZ1N0YXRlEg4KCk5vdFNoYXJp",
          "bmcQABILCgdTaGFyaW5nEAEqSAoYZ1JQQ1N0YXR1c1JlcG9ydGluZ1N0YXRl",
          "EhAKDGluaXRpYWxpemluZxAAEhIKBWVycm9yEP///////////wESBgoCb2sQ",
          "ASpTChdnUlBDSG9zdEFwcGxpY2F0aW9uVHlwZRIICgROb25lEAASEQoNUmVt",
          "b3RlQ29udHJvbBABEg0KCUNsaXBib2FyZBACEgwKCFRlcm1pbmFsEAMy3gsK",
          "ClBoZFNlcnZpY2USPAoKU2V0TG9nZ2luZxIWLnBoZC5Mb2dnaW5nUGFyYW1l",
          "dGVycxoWLmdvb2dsZS5wcm90b2J1Zi5FbXB0eRI8CgpHZXRMb2dnaW5nEhYu",
          "Z29vZ2xlLnByb3RvYnVmLkVtcHR5GhYucGhkLkxvZ2dpbmdQYXJhbWV0ZXJz",
          "EjUKDVJlZ2lzdGVyQWdlbnQSFi5waGQuQWdlbnRSZWdpc3RyYXRpb24aDC5w",
          "aGQuSFJlc3VsdBI2Cg5TZXRBY3RpdmVBZ2VudBIWLnBoZC5BZ2VudFJlZ2lz",
          "dHJhdGlvbhoMLnBoZC5IUmVzdWx0EjcKD1VucmVnaXN0ZXJBZ2VudBIWLnBo",
          "ZC5BZ2VudFJlZ2lzdHJhdGlvbhoMLnBoZC5IUmVzdWx0ElEKFEdldFNlc3Np",
          "b25QYXJhbWV0ZXJzEiEucGhkLlNldHRpbmdzQ29udGV4dENsaWVudE1lc3Nh",
          "Z2UaFi5waGQuU2Vzc2lvblBhcmFtZXRlcnMSMQoTVGVybWluYXRlQ29ubmVj",
          "dGlvbhIMLnBoZC5IUmVzdWx0GgwucGhkLkhSZXN1bHQSVQoaUGVybWlzc2lv",
          "blRvQ29ubmVjdEdyYW50ZWQSHy5waGQuUGVybWlzc2lvblRvQ29ubmVjdE1l",
          "c3NhZ2UaFi5nb29nbGUucHJvdG9idWYuRW1wdHkSRwoPR2V0U2V0dGluZ3NK",
          "c29uEiEucGhkLlNldHRpbmdzQ29udGV4dENsaWVudE1lc3NhZ2UaES5waGQu",
          "U2V0dGluZ3NKc29uEkwKD1B1dFNldHRpbmdzSnNvbhIhLnBoZC5TZXR0aW5n",
          "c0NvbnRleHRDbGllbnRNZXNzYWdlGhYuZ29vZ2xlLnByb3RvYnVmLkVtcHR5",
          "ElQKE0xvYWRTZXR0aW5nc0NvbnRleHQSIS5waGQuU2V0dGluZ3NDb250ZXh0",
          "Q2xpZW50TWVzc2FnZRoaLmdvb2dsZS5wcm90b2J1Zi5Cb29sVmFsdWUSUgoV",
          "VW5sb2FkU2V0dGluZ3NDb250ZXh0EiEucGhkLlNldHRpbmdzQ29udGV4dENs",
          "aWVudE1lc3NhZ2UaFi5nb29nbGUucHJvdG9idWYuRW1wdHkSVQoXR2V0U3Rh",
          "dGlvbk5hbWVFdmFsdWF0ZWQSHC5nb29nbGUucHJvdG9idWYuU3RyaW5nVmFs",
          "dWUaHC5nb29nbGUucHJvdG9idWYuU3RyaW5nVmFsdWUSTAoaUmVzZW5kSG9z",
          "dFN0YXR1c1RvR2F0ZXdheXMSFi5nb29nbGUucHJvdG9idWYuRW1wdHkaFi5n",
          "b29nbGUucHJvdG9idWYuRW1wdHkSPwoNU3lzdGVtU3VzcGVuZBIWLmdvb2ds",
          "ZS5wcm90b2J1Zi5FbXB0eRoWLmdvb2dsZS5wcm90b2J1Zi5FbXB0eRI+CgxT",
          "eXN0ZW1SZXN1bWUSFi5nb29nbGUucHJvdG9idWYuRW1wdHkaFi5nb29nbGUu",
          "cHJvdG9idWYuRW1wdHkSPgoLVGVzdEdhdGV3YXkSFy5waGQuVGVzdEdhdGV3",
          "YXlNZXNzYWdlGhYuZ29vZ2xlLnByb3RvYnVmLkVtcHR5EkMKEUNhbmNlbFRl",
          "c3RHYXRld2F5EhYuZ29vZ2xlLnByb3RvYnVmLkVtcHR5GhYuZ29vZ2xlLnBy",
          "b3RvYnVmLkVtcHR5EkgKFFRlc3RHYXRld2F5SW5PbmVTaG90EhcucGhkLlRl",
          "c3RHYXRld2F5TWVzc2FnZRoXLnBoZC5UZXN0R2F0ZXdheU1lc3NhZ2USXQob",
          "TGFzdFN0YXR1c1JlcG9ydGluZ1Byb2dyZXNzEiEucGhkLlNldHRpbmdzQ29u",
          "dGV4dENsaWVudE1lc3NhZ2UaGy5waGQuU3RhdHVzUmVwb3J0aW5nTWVzc2Fn",
          "ZRI6CghFeGl0SG9zdBIWLmdvb2dsZS5wcm90b2J1Zi5FbXB0eRoWLmdvb2ds",
          "ZS5wcm90b2J1Zi5FbXB0eTLlBQoKUGhzU2VydmljZRJJCg5PbkNvbnN0cnVj",
          "dGlvbhIfLnBoZC5QaHNTZXJ2aWNlQ29uc3RydWN0TWVzc2FnZRoWLmdvb2ds",
          "ZS5wcm90b2J1Zi5FbXB0eRJEChNCZWdpbkRpc3BsYXlDYXB0dXJlEh8ucGhk",
          "LkJlZ2luRGlzcGxheUNhcHR1cmVNZXNzYWdlGgwucGhkLkhSZXN1bHQSQQoO",
          "QWN0dWFsUHJvdG9jb2wSFi5nb29nbGUucHJvdG9idWYuRW1wdHkaFy5waGQu",
          "Z1JQQ0FjdHVhbFByb3RvY29sElIKDlByb2Nlc3NNZXNzYWdlEiEucGhkLlBy",
          "b2Nlc3NEaXNwbGF5Q2FwdHVyZU1lc3NhZ2UaHS5waGQuZ1JQQ1Byb2Nlc3NN",
          "ZXNzYWdlUmVzdWx0EkcKFVJlZnJlc2hEaXNwbGF5Q2FwdHVyZRIWLmdvb2ds",
          "ZS5wcm90b2J1Zi5FbXB0eRoWLmdvb2dsZS5wcm90b2J1Zi5FbXB0eRJMChdD",
          "dXJyZW50Q2FwdHVyaW5nUHJvZmlsZRIWLmdvb2dsZS5wcm90b2J1Zi5FbXB0",
          "eRoZLnBoZC5nUlBDQ2FwdHVyaW5nUHJvZmlsZRJMChdSZWZyZXNoQ2FwdHVy",
          "aW5nUHJvZmlsZRIZLnBoZC5nUlBDQ2FwdHVyaW5nUHJvZmlsZRoWLmdvb2ds",
          "ZS5wcm90b2J1Zi5FbXB0eRJACg5SZWFkU2NyZWVuRGF0YRIWLnBoZC5TY3Jl",
          "ZW5EYXRhUmVxdWVzdBoWLnBoZC5TY3JlZW5EYXRhTWVzc2FnZRJCCglMYXN0",
          "RXJyb3ISFi5nb29nbGUucHJvdG9idWYuRW1wdHkaHS5waGQuZ1JQQ1Byb2Nl",
          "c3NNZXNzYWdlUmVzdWx0EkQKElN0b3BEaXNwbGF5Q2FwdHVyZRIWLmdvb2ds",
          "ZS5wcm90b2J1Zi5FbXB0eRoWLmdvb2dsZS5wcm90b2J1Zi5FbXB0eTK0CAoK",
          "UGhhU2VydmljZRJACgxTdGF0dXNVcGRhdGUSGC5waGQuU3RhdHVzVXBkYXRl",
          "TWVzc2FnZRoWLmdvb2dsZS5wcm90b2J1Zi5FbXB0eRJVChpSZXF1ZXN0UGVy",
          "bWlzc2lvblRvQ29ubmVjdBIfLnBoZC5QZXJtaXNzaW9uVG9Db25uZWN0TWVz",
          "c2FnZRoWLmdvb2dsZS5wcm90b2J1Zi5FbXB0eRJIChBVc2VyTm90aWZpY2F0",
          "aW9uEhwucGhkLlVzZXJOb3RpZmljYXRpb25NZXNzYWdlGhYuZ29vZ2xlLnBy",
          "b3RvYnVmLkVtcHR5EkQKDklzU2NyZWVuQXNsZWVwEhYuZ29vZ2xlLnByb3Rv",
          "YnVmLkVtcHR5GhouZ29vZ2xlLnByb3RvYnVmLkJvb2xWYWx1ZRJFChJWaWV3",
          "ZXJFbnRlcmVkSm9pbnQSFy5waGQuVmlld2VySm9pbnRNZXNzYWdlGhYuZ29v",
          "Z2xlLnByb3RvYnVmLkVtcHR5EkIKD1ZpZXdlckxlZnRKb2ludBIXLnBoZC5W",
          "aWV3ZXJKb2ludE1lc3NhZ2UaFi5nb29nbGUucHJvdG9idWYuRW1wdHkSRgoP",
          "RnlpTWVkQ29udHJvbElkEhsucGhkLkZ5aU1lZENvbnRyb2xJZE1lc3NhZ2Ua",
          "Fi5nb29nbGUucHJvdG9idWYuRW1wdHkSYgodQ2xpZW50QXBwbGljYXRpb25E",
          "aXNjb25uZWN0ZWQSKS5waGQuQ2xpZW50QXBwbGljYXRpb25EaXNjb25uZWN0",
          "ZWRNZXNzYWdlGhYuZ29vZ2xlLnByb3RvYnVmLkVtcHR5EkYKD1NldHRpbmdz",
          "Q2hhbmdlZBIbLnBoZC5TZXR0aW5nc0NoYW5nZWRNZXNzYWdlGhYuZ29vZ2xl",
          "LnByb3RvYnVmLkVtcHR5EkQKEVRlc3RHYXRld2F5UmVzdWx0EhcucGhkLlRl",
          "c3RHYXRld2F5TWVzc2FnZRoWLmdvb2dsZS5wcm90b2J1Zi5FbXB0eRJOChdT",
          "dGF0dXNSZXBvcnRpbmdQcm9ncmVzcxIbLnBoZC5TdGF0dXNSZXBvcnRpbmdN",
          "ZXNzYWdlGhYuZ29vZ2xlLnByb3RvYnVmLkVtcHR5EkAKDFBsYXRmb3JtSW5m",
          "bxIWLmdvb2dsZS5wcm90b2J1Zi5FbXB0eRoYLnBoZC5QbGF0Zm9ybUluZm9N",
          "ZXNzYWdlElEKFFNldHRpbmdzQ29udGV4dEFkZGVkEiEucGhkLlNldHRpbmdz",
          "Q29udGV4dFNlcnZlck1lc3NhZ2UaFi5nb29nbGUucHJvdG9idWYuRW1wdHkS",
          "UwoWU2V0dGluZ3NDb250ZXh0RGVsZXRlZBIhLnBoZC5TZXR0aW5nc0NvbnRl",
          "eHRTZXJ2ZXJNZXNzYWdlGhYuZ29vZ2xlLnByb3RvYnVmLkVtcHR5MowECgxQ",
          "aENsYVNlcnZpY2USUQobRW5hYmxlQ29udGVudHNDaGFuZ2VkRXZlbnRzEhou",
          "Z29vZ2xlLnByb3RvYnVmLkJvb2xWYWx1ZRoWLmdvb2dsZS5wcm90b2J1Zi5F",
          "bXB0eRJEChVDYXB0dXJlTG9jYWxDbGlwYm9hcmQSFi5nb29nbGUucHJvdG9i",
          "dWYuRW1wdHkaEy5waGQuZ1JQQ0RhdGFPYmplY3QSRAoVRGVsYXlSZW5kZXJE",
          "YXRhT2JqZWN0EhMucGhkLmdSUENEYXRhT2JqZWN0GhYuZ29vZ2xlLnByb3Rv",
          "YnVmLkVtcHR5EkoKEUdldEZpbGVTeXN0ZW1JbmZvEhwuZ29vZ2xlLnByb3Rv",
          "YnVmLlN0cmluZ1ZhbHVlGhcucGhkLmdSUENGaWxlU3lzdGVtSW5mbxJJChRH",
          "ZXRSZWFkU3RyZWFtRm9yRmlsZRIcLmdvb2dsZS5wcm90b2J1Zi5TdHJpbmdW",
          "YWx1ZRoTLnBoZC5nUlBDRmlsZVN0cmVhbRJGChJSZWFkRnJvbUZpbGVTdHJl",
          "YW0SGi5waGQuRmlsZVN0cmVhbVJlYWRNZXNzYWdlGhQucGhkLkZpbGVEYXRh",
          "TWVzc2FnZRI+Cg9DbG9zZUZpbGVTdHJlYW0SEy5waGQuZ1JQQ0ZpbGVTdHJl",
          "YW0aFi5nb29nbGUucHJvdG9idWYuRW1wdHkykAEKDFBoQ2xzU2VydmljZRJK",
          "ChhDbGlwYm9hcmRDb250ZW50c0NoYW5nZWQSFi5nb29nbGUucHJvdG9idWYu",
          "RW1wdHkaFi5nb29nbGUucHJvdG9idWYuRW1wdHkSNAoKUmVuZGVyRGF0YRIS",
          "LnBoZC5nUlBDRm9ybWF0RXRjGhIucGhkLmdSUENGb3JtYXRFdGNCBqoCA1Bo",
          "ZGIGcHJvdG8z"));
    // The three arguments must agree with each other and with the decoded bytes. The dependency
    // array supplies the descriptors for Empty and the wrapper types, and reading them here first
    // runs those classes' own static initializers. The first type array lists the file's eight
    // top-level enums, and the null after it means no file-level extensions. The message array
    // pairs each of the 32 messages with its parser and its property names in declaration order.
    // Each run of four nulls means that message has no oneofs, nested enums, extensions or nested
    // messages.
    descriptor = pbr::FileDescriptor.FromGeneratedCode(descriptorData,
        new pbr::FileDescriptor[] { global::Google.Protobuf.WellKnownTypes.EmptyReflection.Descriptor, global::Google.Protobuf.WellKnownTypes.WrappersReflection.Descriptor, },
        new pbr::GeneratedClrTypeInfo(new[] {typeof(global::Phd.LogLevel), typeof(global::Phd.gRPCUserModeImageType), typeof(global::Phd.gRPCprxcap_opcode_t), typeof(global::Phd.gRPCprxcap_errors), typeof(global::Phd.gRPCHostState), typeof(global::Phd.gRPCSharingState), typeof(global::Phd.gRPCStatusReportingState), typeof(global::Phd.gRPCHostApplicationType), }, null, new pbr::GeneratedClrTypeInfo[] {
            new pbr::GeneratedClrTypeInfo(typeof(global::Phd.HResult), global::Phd.HResult.Parser, new[]{ "Scode" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Phd.AgentRegistration), global::Phd.AgentRegistration.Parser, new[]{ "Socket", "Pid", "User", "Isactive", "Context" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Phd.LoggingParameters), global::Phd.LoggingParameters.Parser, new[]{ "Level", "Flags" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Phd.PermissionToConnectMessage), global::Phd.PermissionToConnectMessage.Parser, new[]{ "Granted", "Application", "Gateway", "Permission", "Timeoutsecs" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Phd.SessionParameters), global::Phd.SessionParameters.Parser, new[]{ "Protocol", "Station", "Gateway", "WorkstationID", "HostPIN" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Phd.SettingsJson), global::Phd.SettingsJson.Parser, new[]{ "Settings" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Phd.SettingsContextClientMessage), global::Phd.SettingsContextClientMessage.Parser, new[]{ "Context", "Settings", "Socket" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Phd.SettingsContextServerMessage), global::Phd.SettingsContextServerMessage.Parser, new[]{ "Context", "WorkstationID", "HostPIN" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Phd.TestGatewayMessage), global::Phd.TestGatewayMessage.Parser, new[]{ "Protocol", "Gateway", "HResult", "Message", "CertErrorJson", "Socket" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Phd.StatusReportingMessage), global::Phd.StatusReportingMessage.Parser, new[]{ "EventCode", "Info" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Phd.gRPCUserModeProfile), global::Phd.gRPCUserModeProfile.Parser, new[]{ "Key", "Description", "ImageType", "ImageQuality", "ForegroundPollingFrequency", "BackgroundPollingFrequency", "CaptureFrequency", "BandwidthLimit" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Phd.gRPCCapturingProfile), global::Phd.gRPCCapturingProfile.Parser, new[]{ "Key", "Profile", "ImageType", "Compression" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Phd.gRPCProcessMessageResult), global::Phd.gRPCProcessMessageResult.Parser, new[]{ "Result" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Phd.gRPCActualProtocol), global::Phd.gRPCActualProtocol.Parser, new[]{ "Protocol" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Phd.PhsServiceConstructMessage), global::Phd.PhsServiceConstructMessage.Parser, new[]{ "ScreenBufferSize" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Phd.BeginDisplayCaptureMessage), global::Phd.BeginDisplayCaptureMessage.Parser, new[]{ "Profile", "WakeScreen" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Phd.ProcessDisplayCaptureMessage), global::Phd.ProcessDisplayCaptureMessage.Parser, new[]{ "Buffer", "Shift", "Size", "HeaderSize" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Phd.ScreenDataRequest), global::Phd.ScreenDataRequest.Parser, new[]{ "BufferSize" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Phd.ScreenDataMessage), global::Phd.ScreenDataMessage.Parser, new[]{ "Opcode", "Size", "Data" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Phd.StatusUpdateMessage), global::Phd.StatusUpdateMessage.Parser, new[]{ "State", "Sharing", "Reporting", "Waiting" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Phd.UserNotificationMessage), global::Phd.UserNotificationMessage.Parser, new[]{ "Title", "Text" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Phd.ViewerJointMessage), global::Phd.ViewerJointMessage.Parser, new[]{ "Gateway", "AppIdIsGuid", "AppIdI64", "AppIdGuid", "TypeFlags", "WksId", "ProcessId", "DisplayName", "AuthenticatedName", "Protocol", "Address", "AppType" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Phd.FyiMedControlIdMessage), global::Phd.FyiMedControlIdMessage.Parser, new[]{ "ControlId", "ControlIdGuid", "IsGuid" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Phd.ClientApplicationDisconnectedMessage), global::Phd.ClientApplicationDisconnectedMessage.Parser, new[]{ "AppType", "AuthenticatedName", "Address", "ProcessId", "DisplayName" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Phd.SettingsChangedMessage), global::Phd.SettingsChangedMessage.Parser, new[]{ "DispID" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Phd.PlatformInfoMessage), global::Phd.PlatformInfoMessage.Parser, new[]{ "OSVersion", "HostVerMajor", "HostVerMinor", "HostVerBuild" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Phd.gRPCFormatEtc), global::Phd.gRPCFormatEtc.Parser, new[]{ "Format", "Name", "Aspect", "Tymed", "Size", "Data", "Index", "Local" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Phd.gRPCDataObject), global::Phd.gRPCDataObject.Parser, new[]{ "Formats" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Phd.gRPCFileSystemInfo), global::Phd.gRPCFileSystemInfo.Parser, new[]{ "Name", "Length" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Phd.gRPCFileStream), global::Phd.gRPCFileStream.Parser, new[]{ "Id" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Phd.FileStreamReadMessage), global::Phd.FileStreamReadMessage.Parser, new[]{ "Stream", "BufferSize" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Phd.FileDataMessage), global::Phd.FileDataMessage.Parser, new[]{ "Size", "Data" }, null, null, null, null)
          }));
  }
  #endregion

}

}
#endregion Designer generated code
