/*
 * Loads a module as a data file and reads resources from it: raw bytes by numeric or string ID and
 * type, or entries of the string table by ID. The handle in hLib is the only state. Load releases
 * any earlier module first, and each getter returns null while nothing is loaded or when any step
 * of its lookup fails. Dispose frees the module; byte arrays and strings returned before that stay
 * usable because they are managed copies.
 */
using System;
using System.Runtime.InteropServices;

namespace Core.NET
{
    /// <summary>
    /// Wraps the Win32 LoadLibrary and LoadString methods.
    /// </summary>
    public class ResourceLibrary : IDisposable
    {
        #region Types

        public enum ResourceType
        {
            RT_CURSOR = 1,
            RT_BITMAP = 2,
            RT_ICON = 3,
            RT_MENU = 4,
            RT_DIALOG = 5,
            RT_STRING = 6,
            RT_FONTDIR = 7,
            RT_FONT = 8,
            RT_ACCELERATOR = 9,
            RT_RCDATA = 10,
            RT_MESSAGETABLE = 11,
            RT_GROUP_CURSOR = 12,
            RT_GROUP_ICON = 14,
            RT_VERSION = 16,
            RT_DLGINCLUDE = 17,
            RT_VXD = 20,
            RT_ANICURSOR = 21,
            RT_ANIICON = 22,
            RT_HTML = 23,
            RT_MANIFEST = 24
        }

        #endregion

        #region Local Constants

        // dwFlags constant for LoadLibraryEx that support DLLs containing
        // standard win32 resources such as cursors, bitmaps, etc.
        const int
            DONT_RESOLVE_DLL_REFERENCES = 0x00000001,
            LOAD_LIBRARY_AS_DATAFILE = 0x00000002,
            LOAD_WITH_ALTERED_SEARCH_PATH = 0x00000008;

        #endregion

        #region Imports
        
        /// <summary>
        /// With LOAD_LIBRARY_AS_DATAFILE the file is mapped only for resource access; its entry
        /// point does not run and its imports are not resolved.
        /// </summary>
        [DllImport("kernel32", CharSet = CharSet.Auto)]
        static extern IntPtr LoadLibraryEx(
           string lpLibFileName, 
           IntPtr hFile, 
           int dwFlags);

        [DllImport("kernel32", CharSet = CharSet.Auto)]
        static extern int FreeLibrary(IntPtr hLibModule);

        /// <summary>
        /// With nBufferMax 0, LoadStringW puts into lpBuffer a read-only pointer into the module's
        /// string table and returns the length in characters, instead of copying into a caller
        /// buffer.
        /// </summary>
        [DllImport("user32", EntryPoint = "LoadStringW", SetLastError = true, CharSet = CharSet.Auto)]
        static extern int LoadString(
            IntPtr hInst,
            int uID, 
            out IntPtr lpBuffer, 
            int nBufferMax);
             
        /// <summary>
        /// Two signatures for one native function: the string form finds named resources and the
        /// int form finds numeric IDs. With CharSet.Auto the runtime binds to the wide-character
        /// export.
        /// </summary>
        [DllImport("kernel32", EntryPoint = "FindResource", SetLastError = true, CharSet = CharSet.Auto)]
        static extern IntPtr FindResourceByStringID(
                   IntPtr hInst,
                   string strID,
                   int uType);

        [DllImport("kernel32", EntryPoint = "FindResource", SetLastError = true, CharSet = CharSet.Auto)]
        static extern IntPtr FindResourceByIntID(
                   IntPtr hInst,
                   int uID,
                   int uType);

        [DllImport("kernel32", SetLastError = true)]
        static extern IntPtr LoadResource(
                   IntPtr hInst,
                   IntPtr hResource);

        [DllImport("kernel32", SetLastError = true)]
        static extern IntPtr LockResource(
                   IntPtr hResource);

        /// <summary>
        /// Returns a size in bytes; GetRawResource treats 0 as no resource.
        /// </summary>
        [DllImport("kernel32", SetLastError = true)]
        static extern int SizeofResource(
                   IntPtr hInst,
                   IntPtr hResource);

        #endregion

        #region Local Vars
    
        /// <summary>
        /// Zero while no module is loaded; every getter checks it before calling into Win32.
        /// </summary>
        private IntPtr hLib = IntPtr.Zero;

        #endregion

        #region Constructors/destructors

        /// <summary>
        /// Leaves the object empty until Load succeeds.
        /// </summary>
        public ResourceLibrary() { }

        public ResourceLibrary(string resourceDLL)
        {
            // The result of Load is dropped here, so a failed load shows up only as null results
            // from the getters.
            Load(resourceDLL);
        }
        
	    #endregion

        #region IDisposable implementation

        /// <summary>
        /// Safe to call more than once, since CleanUp zeroes the handle after freeing it.
        /// </summary>
        public void Dispose()
        {
            CleanUp();
        }

        #endregion

        #region Methods

        /// <summary>
        /// Walks FindResource, LoadResource, SizeofResource and LockResource and returns null at
        /// the first zero result. On success it copies size bytes into a new array, so a 12-byte
        /// resource gives a 12-byte array.
        /// </summary>
        public byte[] GetRawResource(int id, ResourceType resourceType)
        {
            byte[] retVal = null;

            if (!hLib.Equals(IntPtr.Zero))
            {
                var hResource = FindResourceByIntID(hLib, id, (int)resourceType);
                if (!hResource.Equals(IntPtr.Zero))
                {
                    var hMem = LoadResource(hLib, hResource);
                    if (!hMem.Equals(IntPtr.Zero))
                    {
                        int size = SizeofResource(hLib, hResource);

                        if (size > 0)
                        {
                            var pMem = LockResource(hMem);
                            if (!pMem.Equals(IntPtr.Zero))
                            {
                                retVal = new byte[size];
                                // pMem points into the mapped module, so the copy is what keeps
                                // the data valid after FreeLibrary.
                                Marshal.Copy(pMem, retVal, 0, size);
                            }
                        }
                    }
                }
            }

            return retVal;
        }

        /// <summary>
        /// Same lookup chain as the numeric overload, but the resource is found by name.
        /// </summary>
        public byte[] GetRawResource(string id, ResourceType resourceType)
        {
            byte[] retVal = null;

            if (!hLib.Equals(IntPtr.Zero))
            {
                var hResource = FindResourceByStringID(hLib, id, (int)resourceType);
                if (!hResource.Equals(IntPtr.Zero))
                {
                    var hMem = LoadResource(hLib, hResource);
                    if (!hMem.Equals(IntPtr.Zero))
                    {
                        int size = SizeofResource(hLib, hResource);
                        if (size > 0)
                        {
                            var pMem = LockResource(hMem);
                            if (!pMem.Equals(IntPtr.Zero))
                            {
                                retVal = new byte[size];
                                Marshal.Copy(pMem, retVal, 0, size);
                            }
                        }
                    }
                }
            }

            return retVal;
        }

        public string GetStringResource(int id)
        {
            string retVal = null;
            
            if (!hLib.Equals(IntPtr.Zero))
            {
                IntPtr lpBuffer;
                int nBufferMax = 0;
                // count is the length in characters, without a terminator; 0 means the string is
                // missing or the call failed.
                int count = LoadString(hLib, id, out lpBuffer, nBufferMax);
                if (count > 0)
                {
                    // The length must be passed because strings in the table are not
                    // null-terminated; the result is a managed copy.
                    retVal = Marshal.PtrToStringAuto(lpBuffer, count);
                }
            }

            return retVal;
        }

        /// <summary>
        /// This methods loads a DLL that contains resources.  No atributes
        /// are specified.  Next call GetStringResource.
        /// </summary>
        /// <param name="resourceDLL"></param>
        public bool Load(string resourceDLL)
        {
            // Releasing first means a failed load leaves no module loaded rather than the previous
            // one.
            CleanUp();
            hLib = LoadLibraryEx(
                resourceDLL, 
                IntPtr.Zero, 
                LOAD_LIBRARY_AS_DATAFILE);

            // if we were successful then return true; else false
            return (!hLib.Equals(IntPtr.Zero));
        }

        protected void CleanUp()
        {
            // we had a succesfuly load then attempt to free the lib
            if (!hLib.Equals(IntPtr.Zero))
            {
                FreeLibrary(hLib);
                // Zeroing the handle stops a second FreeLibrary when CleanUp or Dispose runs
                // again.
                hLib = IntPtr.Zero;
            }
        }
        #endregion
    }
}
