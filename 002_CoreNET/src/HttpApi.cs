using System;
using System.Runtime.InteropServices;
using System.Net;
using System.Security;

namespace Core.NET
{
    public class HttpApi
    {
        /// <summary>
        /// Need to start the http.sys process into an intialized state such
        /// that it listens for any ports
        /// </summary>
        /// <param name="Version">
        /// HTTPAPI_VERSION structure
        /// </param>
        /// <param name="Flags">
        /// HTTP_INITIALIZE_CONFIG
        /// </param>
        /// <param name="pReserved">
        /// IntPtr.Zero
        /// </param>
        /// <returns>
        /// uint result
        /// </returns>
        [DllImport("httpapi.dll", SetLastError = true)]
        internal static extern uint HttpInitialize(HTTPAPI_VERSION Version, uint Flags, IntPtr pReserved);

        /// <summary>
        /// Every configuration call here passes HttpServiceConfigSSLCertInfo as the record kind,
        /// and zero for the leading handle and the overlapped pointer; the input is a pointer and
        /// length pair for an unmanaged copy of a structure.
        /// </summary>
        [DllImport("httpapi.dll", SetLastError = true)]
        internal static extern uint HttpSetServiceConfiguration(IntPtr ServiceIntPtr, HTTP_SERVICE_CONFIG_ID ConfigId, IntPtr pConfigInformation, int ConfigInformationLength, IntPtr pOverlapped);

        [DllImport("httpapi.dll", SetLastError = true)]
        internal static extern uint HttpDeleteServiceConfiguration(IntPtr ServiceIntPtr, HTTP_SERVICE_CONFIG_ID ConfigId, IntPtr pConfigInformation, int ConfigInformationLength, IntPtr pOverlapped);

        /// <summary>
        /// IsCertificateNeedBinding calls this twice: first with no output buffer to learn the
        /// needed size through pReturnLength, then with a buffer of that size.
        /// </summary>
        [DllImport("httpapi.dll", SetLastError = true)]
        internal static extern uint HttpQueryServiceConfiguration(IntPtr ServiceIntPtr, HTTP_SERVICE_CONFIG_ID ConfigId, IntPtr pInputConfigInfo, int InputConfigInfoLength, IntPtr pOutputConfigInfo, int OutputConfigInfoLength, [Optional]out int pReturnLength, IntPtr pOverlapped);

        /// <summary>
        /// Called only from HttpInitializeHelper.Dispose, with the same flags that were given to
        /// HttpInitialize.
        /// </summary>
        [DllImport("httpapi.dll", SetLastError = true)]
        internal static extern uint HttpTerminate(uint Flags, IntPtr pReserved);

        /// <summary>
        /// This is the flags value for HttpInitialize and HttpTerminate.
        /// </summary>
        internal const uint HTTP_INITIALIZE_CONFIG = 0x00000002;

        /// <summary>
        /// Backed by short so that sin_family takes two bytes at the start of sockaddr_in, as the
        /// native layout expects; only AF_INET is used here.
        /// </summary>
        internal enum ADDRESS_FAMILIES : short
        {
            AF_UNSPEC = 0,       // unspecified
            AF_UNIX = 1,         // local to host (pipes, portals)
            AF_INET = 2,         // internetwork: UDP, TCP, etc.
            AF_IMPLINK = 3,      // arpanet imp addresses
            AF_PUP = 4,          // pup protocols: e.g. BSP
            AF_CHAOS = 5,        // mit CHAOS protocols
            AF_NS = 6,           // XEROX NS protocols
            AF_IPX = AF_NS,      // IPX and SPX
            AF_ISO = 7,          // ISO protocols
            AF_OSI = AF_ISO,     // OSI is ISO
            AF_ECMA = 8,         // european computer manufacturers
            AF_DATAKIT = 9,      // datakit protocols
            AF_CCITT = 10,       // CCITT protocols, X.25 etc
            AF_SNA = 11,         // IBM SNA
            AF_DECnet = 12,      // DECnet
            AF_DLI = 13,         // Direct data link interface
            AF_LAT = 14,         // LAT
            AF_HYLINK = 15,      // NSC Hyperchannel
            AF_APPLETALK = 16,   // AppleTalk
            AF_NETBIOS = 17,     // NetBios-style addresses
            AF_VOICEVIEW = 18,   // VoiceView
            AF_FIREFOX = 19,     // Protocols from Firefox
            AF_UNKNOWN1 = 20,    // Somebody is using this!
            AF_BAN = 21,         // Banyan
            AF_ATM = 22,         // Native ATM Services
            AF_INET6 = 23,       // Internetwork Version 6
            AF_CLUSTER = 24,     // Microsoft Wolfpack
            AF_12844 = 25,       // IEEE 1284.4 WG AF
            AF_IRDA = 26,        // IrDA
            AF_NETDES = 28,      // Network Designers OSI & gateway

            AF_TCNPROCESS = 29,
            AF_TCNMESSAGE = 30,
            AF_ICLFXBM = 31
        }
        /// <summary>
        /// Passed by value to HttpInitialize; the helper fills in version 1.0.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 2)]
        internal struct HTTPAPI_VERSION
        {
            public ushort HttpApiMajorVersion;
            public ushort HttpApiMinorVersion;
            public HTTPAPI_VERSION(ushort majorVersion, ushort minorVersion)
            {
                HttpApiMajorVersion = majorVersion;
                HttpApiMinorVersion = minorVersion;
            }
        }

        /// <summary>
        /// All fields overlay the same four bytes, so writing s_b1 through s_b4, as
        /// BindCertificateToPort does, also sets S_addr and both ushort views.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 4)]
        internal struct in_addr
        {
            [FieldOffset(0)]
            public byte s_b1;
            [FieldOffset(0)]
            public uint S_addr;
            [FieldOffset(0)]
            public ushort s_w1;
            public uint s_addr
            {
                get
                {
                    return S_addr;
                }
            }
            public byte s_host
            {
                get
                {
                    return s_b2;
                }
            }
            public byte s_net
            {
                get
                {
                    return s_b1;
                }
            }
            public ushort s_imp
            {
                get
                {
                    return s_w2;
                }
            }
            public byte s_impno
            {
                get
                {
                    return s_b4;
                }
            }
            public byte s_lh
            {
                get
                {
                    return s_b3;
                }
            }
            [FieldOffset(1)]
            public byte s_b2;
            [FieldOffset(2)]
            public byte s_b3;
            [FieldOffset(3)]
            public byte s_b4;
            [FieldOffset(2)]
            public ushort s_w2;

        }

        /// <summary>
        /// Family, port in network byte order, address and eight padding bytes; ByValArray makes
        /// sin_zero an inline block. StructureToPtr copies this into the unmanaged buffers whose
        /// addresses go into HTTP_SERVICE_CONFIG_SSL_KEY.pIpPort.
        /// </summary>
        internal struct sockaddr_in
        {
            public ADDRESS_FAMILIES sin_family;
            public ushort sin_port;
            public in_addr sin_addr;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
            public byte[] sin_zero;
        }

        /// <summary>
        /// Values count up from 0 in declaration order; only HttpServiceConfigSSLCertInfo is passed
        /// here.
        /// </summary>
        internal enum HTTP_SERVICE_CONFIG_ID
        {
            HttpServiceConfigIPListenList = 0,
            HttpServiceConfigSSLCertInfo,
            HttpServiceConfigUrlAclInfo,
            HttpServiceConfigMax
        }

        /// <summary>
        /// Only HttpServiceConfigQueryExact is used, which looks up the single record for the given
        /// key.
        /// </summary>
        internal enum HTTP_SERVICE_CONFIG_QUERY_TYPE
        {
            HttpServiceConfigQueryExact = 0,
            HttpServiceConfigQueryNext,
            HttpServiceConfigQueryMax
        }

        /// <summary>
        /// Holds only a pointer to an unmanaged sockaddr_in, so that buffer must stay allocated
        /// until the native call that reads the key has returned.
        /// </summary>
        internal struct HTTP_SERVICE_CONFIG_SSL_KEY
        {
            public IntPtr pIpPort;
        }

        /// <summary>
        /// CharSet.Unicode and the LPWStr fields make StructureToPtr allocate native wide strings
        /// for the store name and the two CTL fields, and Marshal.DestroyStructure on the same
        /// buffer frees them. pSslHash is a separate caller-allocated block of SslHashLength bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct HTTP_SERVICE_CONFIG_SSL_PARAM
        {
            public int SslHashLength;
            public IntPtr pSslHash;
            public Guid AppId;

            [MarshalAs(UnmanagedType.LPWStr)]
            public string pSslCertStoreName;

            public uint DefaultCertCheckMode;
            public int DefaultRevocationFreshnessTime;
            public int DefaultRevocationUrlRetrievalTimeout;

            [MarshalAs(UnmanagedType.LPWStr)]
            public string pDefaultSslCtlIdentifier;

            [MarshalAs(UnmanagedType.LPWStr)]
            public string pDefaultSslCtlStoreName;

            public uint DefaultFlags;
        }

        /// <summary>
        /// For the exact query issued here only QueryDesc and the key matter; dwToken is set to 0.
        /// </summary>
        internal struct HTTP_SERVICE_CONFIG_SSL_QUERY
        {
            public HTTP_SERVICE_CONFIG_QUERY_TYPE QueryDesc;
            public HTTP_SERVICE_CONFIG_SSL_KEY KeyDesc;
            public uint dwToken;
        }

        /// <summary>
        /// Used as input to both the set and delete calls, and read back as the layout of the
        /// buffer a successful query returns: key first, then parameters.
        /// </summary>
        internal struct HTTP_SERVICE_CONFIG_SSL_SET
        {
            public HTTP_SERVICE_CONFIG_SSL_KEY KeyDesc;
            public HTTP_SERVICE_CONFIG_SSL_PARAM ParamDesc;
        }


        /// <summary>
        /// Reference-counts HttpInitialize/HttpTerminate across all instances through a static
        /// counter, changed under a lock so that no instance goes on while another initializes or
        /// terminates. Only the instance that raises the count to 1 initializes, and the one that
        /// brings it back to 0 terminates. Nested use, as when BindCertificateToPort calls the two
        /// helpers below, therefore initializes once and terminates only when the outermost
        /// instance is disposed.
        /// </summary>
        internal class HttpInitializeHelper : IDisposable
        {
            /// <summary>
            /// Number of live instances sharing one initialization; changed only while CounterLock
            /// is held.
            /// </summary>
            private static long lCounter = 0;
            private static readonly object CounterLock = new object();

            /// <summary>
            /// Set only by the instance that calls HttpInitialize; instances created while the
            /// count is already above zero keep the property's default.
            /// </summary>
            public uint LastError { get; private set; }

            public HttpInitializeHelper()
            {
                lock (CounterLock)
                {
                    // Example: an outer helper moves the count from 0 to 1 and initializes; a
                    // nested helper moves it from 1 to 2 and skips the native call.
                    if (System.Threading.Interlocked.Increment(ref lCounter) == 1)
                    {
                        try
                        {
                            HTTPAPI_VERSION oVer = new HTTPAPI_VERSION();
                            oVer.HttpApiMajorVersion = 1;
                            oVer.HttpApiMinorVersion = 0;

                            LastError = HttpInitialize(oVer, HTTP_INITIALIZE_CONFIG, IntPtr.Zero);
                            // On failure the count drops back to 0, so the next instance tries
                            // HttpInitialize again, and this instance's Dispose skips its
                            // decrement because LastError is not ERROR_SUCCESS.
                            if(LastError!=SystemErrorCodes.ERROR_SUCCESS) System.Threading.Interlocked.Decrement(ref lCounter);
                        }
                        catch(Exception)
                        {
                            System.Threading.Interlocked.Decrement(ref lCounter);
                            // Any exception from the native call is reported as
                            // ERROR_INVALID_HANDLE, so callers checking LastError still see a
                            // failure.
                            LastError = SystemErrorCodes.ERROR_INVALID_HANDLE;
                        }
                        // We did manage to increment the ref count and are the first
                        // time out of the gate

                    }
                }
            }
            public void Dispose()
            {
                // A failed first instance already gave its count back, so it skips the decrement
                // and HttpTerminate here.
                lock (CounterLock)
                {
                    // The && order matters: the decrement runs only for an instance whose
                    // LastError is success. With an outer and a nested helper, the nested Dispose
                    // takes the count from 2 to 1 and leaves http.sys initialized; the outer one
                    // reaches 0 and terminates.
                    if (LastError == SystemErrorCodes.ERROR_SUCCESS && System.Threading.Interlocked.Decrement(ref lCounter) == 0)
                    {
                        HttpTerminate(HTTP_INITIALIZE_CONFIG, IntPtr.Zero);
                    }
                }
            }
        }
        /// <summary>
        /// Bind port to certificate
        /// </summary>
        /// <param name="strThumbprint">
        /// String representation of cert hash
        /// </param>
        /// <param name="strStoreName">
        /// string representation of cert store name
        /// </param>
        /// <param name="uPort">
        /// port to bind, host order
        /// </param>
        /// <returns></returns>
        public static bool BindCertificateToPort(string strThumbprint, string strStoreName, ushort uPort, Guid appID)
        {
            bool bRet = false;
            uint uiRes = 0;
            IntPtr configIntPtr = IntPtr.Zero;
            IntPtr ipOffset = IntPtr.Zero;
            IntPtr sslOffset = IntPtr.Zero;

            // This outer helper keeps http.sys initialized across the nested query and delete
            // calls, whose own helpers only raise and lower the shared count.
            using (HttpInitializeHelper oHI = new HttpInitializeHelper())
            {
                // This throw comes before the try block and before any unmanaged buffer exists, so
                // there is nothing to free.
                if (oHI.LastError!=SystemErrorCodes.ERROR_SUCCESS)
                {
                    TraceClientHelpers.LogError("Failed to intialize HTTP API with error {0:X}.",oHI.LastError);
                    throw new Exception("Failed to bind certificate to Port. HTTP API initialization failure.");
                }
                try
                {
                    // Create a new destination structure
                    //
                    sockaddr_in oDestSock = new sockaddr_in();
                    oDestSock.sin_family = ADDRESS_FAMILIES.AF_INET;
                    // On a little-endian machine HostToNetworkOrder swaps the bytes: port 443
                    // (0x01BB) becomes 0xBB01. The casts through short keep the bit pattern, so a
                    // port above 32767, such as 50000, survives the round trip.
                    oDestSock.sin_port = (ushort)IPAddress.HostToNetworkOrder((short)uPort);

                    // Get the bytes for INADDR_ANY
                    byte[] inAddress = IPAddress.Parse("0.0.0.0").GetAddressBytes();
                    oDestSock.sin_addr.s_b1 = inAddress[0];
                    oDestSock.sin_addr.s_b2 = inAddress[1];
                    oDestSock.sin_addr.s_b3 = inAddress[2];
                    oDestSock.sin_addr.s_b4 = inAddress[3];

                    // First we need to do an initial query on the port/IP
                    // We are looking to see if a Binding even exists and if so does it have the right certificate. If so then there is nothing to do
                    bool bDeletionRequired = false;
                    // False means the same thumbprint and application ID are already bound to this
                    // port, so the method skips straight to success.
                    if (IsCertificateNeedBinding(strThumbprint, oDestSock, appID, ref bDeletionRequired))
                    {
                        // There is no binding on this <IP, Port>, so we create one
                        // First check to see if we need to delete an existing, mismatched, binding
                        if (bDeletionRequired) 
                        {
                            // A mismatched record on the same key is removed before the new one is
                            // set.
                            if (!DeleteExistingBinding(oDestSock))
                            {
                                TraceClientHelpers.LogError("Failed to delete the existing binding.");
                                throw new Exception("Failed to delete the existing certificate binding.");
                            }
                        }
                        // Now let's create the binding..
                        // Fill in the new HTTP_SERVICE_CONFIG_SSL_SET structure.
                        HTTP_SERVICE_CONFIG_SSL_SET oCfgSSLSet = new HTTP_SERVICE_CONFIG_SSL_SET();
                        byte[] arrHash = Convert.FastConvertHexToBytes(strThumbprint);
                        // The hash bytes go into unmanaged memory because the native structure
                        // carries only a pointer and a length.
                        sslOffset = Marshal.AllocHGlobal(arrHash.Length);
                        
                        Marshal.Copy(arrHash,0,sslOffset,arrHash.Length);
                        // The socket address is marshaled into its own buffer for the same reason,
                        // and KeyDesc.pIpPort points to it.
                        ipOffset = Marshal.AllocHGlobal(Marshal.SizeOf(oDestSock.GetType()));
                        Marshal.StructureToPtr(oDestSock, ipOffset, false);

                        oCfgSSLSet.KeyDesc.pIpPort = ipOffset;
                        oCfgSSLSet.ParamDesc.pSslHash = sslOffset;
                        oCfgSSLSet.ParamDesc.SslHashLength = arrHash.Length;
                        oCfgSSLSet.ParamDesc.AppId = appID;
                        oCfgSSLSet.ParamDesc.DefaultFlags = 0;
                        oCfgSSLSet.ParamDesc.DefaultCertCheckMode = 0x00010001;
                        // Becomes a native wide string when the structure is marshaled below.
                        oCfgSSLSet.ParamDesc.pSslCertStoreName = strStoreName;


                        // The size covers the whole SET structure, key plus parameters, and is the
                        // length passed to the set call.
                        int iParamLen = Marshal.SizeOf(oCfgSSLSet.GetType());
                        configIntPtr = Marshal.AllocHGlobal(iParamLen);
                        Marshal.StructureToPtr(oCfgSSLSet, configIntPtr, false);

                        uiRes = HttpSetServiceConfiguration(IntPtr.Zero, HTTP_SERVICE_CONFIG_ID.HttpServiceConfigSSLCertInfo, configIntPtr, iParamLen, IntPtr.Zero);
                        if(uiRes!=SystemErrorCodes.ERROR_SUCCESS)
                        {
                            TraceClientHelpers.LogError("HttpSetServiceConfiguration failed to bind certificate to port with error {0:X}.", uiRes);
                            throw new Exception("Failed to bind certificate to Port. Binding failure.");
                        }

                    }

                    // Reached both after a new binding is set and when the existing one already
                    // matched.
                    bRet = true;
                }
                catch (Exception ex)
                {
                    TraceClientHelpers.LogException(ex);
                    // Errors are logged and rethrown, so callers get an exception rather than a
                    // false return.
                    throw ex;
                }
                finally
                {
                    // Each block is freed only if the try got far enough to allocate it.
                    // DestroyStructure releases the wide strings that StructureToPtr allocated for
                    // the config; the hash and address buffers were only referenced by pointer, so
                    // each needs its own FreeHGlobal.
                    if(!configIntPtr.Equals(IntPtr.Zero))
                    {
                        Marshal.DestroyStructure(configIntPtr, typeof(HTTP_SERVICE_CONFIG_SSL_SET));
                        Marshal.FreeHGlobal(configIntPtr);
                    }
                    if(!ipOffset.Equals(IntPtr.Zero))
                    {
                        Marshal.FreeHGlobal(ipOffset);
                    }
                    if(!sslOffset.Equals(IntPtr.Zero))
                    {
                        Marshal.FreeHGlobal(sslOffset);
                    }
                }
            }
            // Only true reaches this point, because every failure path throws.
            return bRet;
        }

        /// <summary>
        /// Returns true when a binding must be created. bDeletionRequired becomes true only when a
        /// record exists for the key but differs in port, thumbprint or application ID; with no
        /// record the result is true and no deletion is asked for.
        /// </summary>
        internal static bool IsCertificateNeedBinding(string strThumbprint, sockaddr_in oQrySock, Guid appID, ref bool bDeletionRequired)
        {
            bool bRet = true;
            uint uiRes;
            int iRetLen = 0;
            HTTP_SERVICE_CONFIG_SSL_QUERY oQrySSL;
            IntPtr ptrDestSock = IntPtr.Zero;
            IntPtr ptrQuery = IntPtr.Zero;
            IntPtr ptrOutputConfigInfo = IntPtr.Zero;
            // Reset up front so a caller's earlier value never leaks into the result.
            bDeletionRequired = false;
            int iQrySize = Marshal.SizeOf(typeof(HTTP_SERVICE_CONFIG_SSL_QUERY));
            using (HttpInitializeHelper oHI = new HttpInitializeHelper())
            { 
                if (oHI.LastError!=SystemErrorCodes.ERROR_SUCCESS)
                {
                    TraceClientHelpers.LogError("Failed to intialize HTTP API with error {0:X}.", oHI.LastError);
                    throw new Exception("Failed to test need for certificate binding. HTTP API initialization failure.");
                }
                try
                {
                    oQrySSL = new HTTP_SERVICE_CONFIG_SSL_QUERY();
                    iRetLen = 0;
                    ptrDestSock = Marshal.AllocHGlobal(Marshal.SizeOf(oQrySock.GetType()));
                    Marshal.StructureToPtr(oQrySock, ptrDestSock, false);

                    oQrySSL.QueryDesc = HTTP_SERVICE_CONFIG_QUERY_TYPE.HttpServiceConfigQueryExact;
                    oQrySSL.KeyDesc.pIpPort = ptrDestSock;
                    oQrySSL.dwToken = 0;
                    ptrQuery = Marshal.AllocHGlobal(iQrySize);

                    Marshal.StructureToPtr(oQrySSL, ptrQuery, false);

                    // The first call gives no output buffer. When a record exists it fails with
                    // ERROR_INSUFFICIENT_BUFFER and writes the needed size into iRetLen; any other
                    // result leaves ptrOutputConfigInfo at zero, and the method then returns true.
                    uiRes = HttpQueryServiceConfiguration(IntPtr.Zero, HTTP_SERVICE_CONFIG_ID.HttpServiceConfigSSLCertInfo, ptrQuery, iQrySize, IntPtr.Zero, 0, out iRetLen, IntPtr.Zero);

                    ptrOutputConfigInfo = IntPtr.Zero;

                    if (uiRes == SystemErrorCodes.ERROR_INSUFFICIENT_BUFFER)
                    {
                        // Allocate the necessary buffer.
                        ptrOutputConfigInfo = Marshal.AllocHGlobal(iRetLen);

                        // Make the second call to the HttpQueryServiceConfiguration function.
                        uiRes = HttpQueryServiceConfiguration(IntPtr.Zero, HTTP_SERVICE_CONFIG_ID.HttpServiceConfigSSLCertInfo, ptrQuery, iQrySize, ptrOutputConfigInfo, iRetLen, out iRetLen, IntPtr.Zero);
                        // Only this second call throws on failure; a failed first call simply
                        // counts as no existing binding.
                        if (uiRes!=SystemErrorCodes.ERROR_SUCCESS)
                        {
                            TraceClientHelpers.LogError("Failed on call to HttpQueryServiceConfiguration with error {0:X}.", uiRes);
                            throw new Exception("Failed to acquire certificate binding details.");
                        }
                    }
                    // Get rid of this, we just need the config buffer that came back
                    Marshal.DestroyStructure(ptrQuery, typeof(HTTP_SERVICE_CONFIG_SSL_QUERY));

                    if (ptrOutputConfigInfo != IntPtr.Zero)
                    {
                        // The returned buffer starts with an SSL_SET whose pointer fields are
                        // dereferenced below, before the buffer is freed in the finally block.
                        HTTP_SERVICE_CONFIG_SSL_SET oSet = (HTTP_SERVICE_CONFIG_SSL_SET)Marshal.PtrToStructure(ptrOutputConfigInfo, typeof(HTTP_SERVICE_CONFIG_SSL_SET));
                        byte[] arrHash = new byte[oSet.ParamDesc.SslHashLength];
                        Marshal.Copy(oSet.ParamDesc.pSslHash, arrHash, 0, arrHash.Length);
                        // BitConverter.ToString writes uppercase pairs joined by dashes, so the
                        // bytes 0xAB 0x0C give "AB-0C", reduced here to "AB0C". The == below
                        // compares ordinally, so strThumbprint has to be in the same uppercase
                        // form to count as a match.
                        string tp = BitConverter.ToString(arrHash).Replace("-", "");

                        // Only the port of the stored key is compared; the address was already
                        // fixed by the exact query.
                        sockaddr_in oTest = (sockaddr_in)Marshal.PtrToStructure(oSet.KeyDesc.pIpPort, typeof(sockaddr_in));
                        // The binding is left alone only when all four checks hold; any mismatch
                        // marks the record for deletion and rebinding.
                        if (tp.Length == strThumbprint.Length && oTest.sin_port == oQrySock.sin_port && tp == strThumbprint && oSet.ParamDesc.AppId.Equals(appID))
                        {
                            TraceClientHelpers.LogInfo("Certificate already properly bound, nothing to do.");
                            bRet = false;
                        }
                        else
                        {
                            bDeletionRequired = true;
                        }
                    }

                }
                catch (Exception ex)
                {
                    TraceClientHelpers.LogException(ex);
                    throw ex;
                }
                finally
                {
                    if(!ptrQuery.Equals(IntPtr.Zero)) 
                    {
                        Marshal.DestroyStructure(ptrQuery, typeof(HTTP_SERVICE_CONFIG_SSL_QUERY));
                        Marshal.FreeHGlobal(ptrQuery);
                    }
                    if(!ptrDestSock.Equals(IntPtr.Zero))
                    {
                        Marshal.DestroyStructure(ptrDestSock, typeof(sockaddr_in));
                        Marshal.FreeHGlobal(ptrDestSock);
                    }
                    if(!ptrOutputConfigInfo.Equals(IntPtr.Zero))
                    {
                        Marshal.FreeHGlobal(ptrOutputConfigInfo);
                    }
                }
            }
            return bRet;

        }

        /// <summary>
        /// Deletes the SSL record keyed by the given socket address and returns true, or logs and
        /// throws on any failure.
        /// </summary>
        internal static bool DeleteExistingBinding(sockaddr_in oQrySock)
        {
            bool bRet = false;
            uint uiRes;
            IntPtr ptrQuery = IntPtr.Zero;
            IntPtr ptrDestSock = IntPtr.Zero;
            // Only KeyDesc is filled in; the parameter half stays zeroed with null strings,
            // because the delete call uses only the key.
            HTTP_SERVICE_CONFIG_SSL_SET oQrySSL = new HTTP_SERVICE_CONFIG_SSL_SET();
            using (HttpInitializeHelper oHI = new HttpInitializeHelper())
            {
                if (oHI.LastError!=SystemErrorCodes.ERROR_SUCCESS)
                {
                    TraceClientHelpers.LogError("Failed to intialize HTTP API with error {0:X}.", oHI.LastError);
                    throw new Exception("Failed to delete the certificate binding. HTTP API initialization failure.");
                }
                try
                {
                    ptrDestSock = Marshal.AllocHGlobal(Marshal.SizeOf(oQrySock.GetType()));
                    Marshal.StructureToPtr(oQrySock, ptrDestSock, false);

                    oQrySSL.KeyDesc.pIpPort = ptrDestSock;

                    ptrQuery = Marshal.AllocHGlobal(Marshal.SizeOf(oQrySSL.GetType()));

                    Marshal.StructureToPtr(oQrySSL, ptrQuery, false);

                    // The length passed is the size of the whole SET structure, which matches the
                    // block allocated for it.
                    uiRes = HttpDeleteServiceConfiguration(IntPtr.Zero, HTTP_SERVICE_CONFIG_ID.HttpServiceConfigSSLCertInfo, ptrQuery, Marshal.SizeOf(oQrySSL.GetType()), IntPtr.Zero);

                    if (uiRes!=SystemErrorCodes.ERROR_SUCCESS)
                    {
                        TraceClientHelpers.LogError("Failed to delete the existing binding with error {0:X}.", uiRes);
                        throw new Exception("Failed to delete the existing certificate binding.");
                    }


                    bRet = true;
                }
                catch (Exception ex)
                {
                    TraceClientHelpers.LogException(ex);
                    throw ex;
                }
                finally
                {
                    // DestroyStructure releases anything marshaling allocated for the SET; the
                    // socket buffer is freed separately because the structure held only its
                    // address.
                    if(!ptrQuery.Equals(IntPtr.Zero))
                    {
                        Marshal.DestroyStructure(ptrQuery, typeof(HTTP_SERVICE_CONFIG_SSL_SET));
                        Marshal.FreeHGlobal(ptrQuery);
                    }
                    if(!ptrDestSock.Equals(IntPtr.Zero))
                    {
                        Marshal.DestroyStructure(ptrDestSock, typeof(sockaddr_in));
                        Marshal.FreeHGlobal(ptrDestSock);
                    }
                }
            }
            return bRet;
        }

    }
}
