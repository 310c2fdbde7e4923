/*
 * Declares managed views of COM types from a type library, so the program can reach a native
 * database object for groups, trustees and domain accounts. Each interface is ComImport, so a call
 * goes through the runtime to the native object rather than to managed code. DispId values tie
 * each member to its IDispatch identifier. TypeIdentifier marks the types for type equivalence, so
 * these local declarations match other copies that carry the same identity. Strings cross the
 * boundary as BSTRs, and members typed object come back as IDispatch pointers that callers cast to
 * a COM interface before use.
 */
namespace LFSO83Lib {
    
    
    /// <summary>
    /// The Guid is the interface IID the runtime passes to QueryInterface when a COM object is cast
    /// to this type, so it must match the native interface exactly or the cast fails with
    /// InvalidCastException.
    /// </summary>
    [System.Runtime.InteropServices.GuidAttribute("603773E3-20F6-429E-983F-BE944112C8F2")]
    [System.Runtime.InteropServices.ComImportAttribute()]
    [System.Runtime.InteropServices.TypeIdentifierAttribute()]
    public interface ILFDatabase {
        
        /// <summary>
        /// InternalCall on a bodiless member means the runtime forwards the call to the COM object,
        /// and the returned interface pointer is wrapped in a runtime callable wrapper.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)]
        [System.Runtime.InteropServices.DispIdAttribute(3)]
        LFSO83Lib.ILFCollection GetAllGroups();
        
        [System.Runtime.InteropServices.DispIdAttribute(6)]
        LFSO83Lib.LFServer Server {
            // The getter repeats the property's DispId 22 so that early-bound and late-bound
            // access resolve to the same native member.
            [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
            [System.Runtime.InteropServices.DispIdAttribute(6)]
            [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)]
            get;
        }
        
        /// <summary>
        /// Returning object marshaled as IDispatch leaves the concrete type open; casting it runs a
        /// QueryInterface that throws InvalidCastException when the object lacks the requested
        /// interface.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        [System.Runtime.InteropServices.DispIdAttribute(17)]
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.IDispatch)]
        object GetTrusteeByName(
                    [System.Runtime.InteropServices.In()]
                    [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] string Name);
        
        [System.Runtime.InteropServices.DispIdAttribute(22)]
        string Name {
            // The returned BSTR is copied into a managed string and the native buffer is released
            // by the marshaler.
            [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
            [System.Runtime.InteropServices.DispIdAttribute(22)]
            [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)]
            get;
        }
        
        [System.Runtime.InteropServices.DispIdAttribute(47)]
        LFSO83Lib.LFGrantedDomainAccountCollection TrustedDomainAccounts {
            [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
            [System.Runtime.InteropServices.DispIdAttribute(47)]
            [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)]
            get;
        }
        
        [System.Runtime.InteropServices.DispIdAttribute(55)]
        LFSO83Lib.LFSecuredDomainAccountCollection SecuredDomainAccounts {
            [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
            [System.Runtime.InteropServices.DispIdAttribute(55)]
            [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)]
            get;
        }
        
        /// <summary>
        /// The SID travels in only, as a BSTR, and the result is an untyped IDispatch object, as
        /// with GetTrusteeByName.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.IDispatch)]
        [System.Runtime.InteropServices.DispIdAttribute(88)]
        object GetTrusteeBySID(
                    [System.Runtime.InteropServices.In()]
                    [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] string SID);
        
        /// <summary>
        /// Unlike the trustee lookups, this returns a typed interface, so no cast is needed before
        /// use.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)]
        [System.Runtime.InteropServices.DispIdAttribute(90)]
        LFSO83Lib.LFDomainAccount LookupDomainAccount(
                    [System.Runtime.InteropServices.In()]
                    [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] string Name);
    }
    
    /// <summary>
    /// This Guid is a separate IID, so an object from GetTrusteeByName or GetTrusteeBySID can be
    /// cast to this interface only if the native object answers QueryInterface for it.
    /// </summary>
    [System.Runtime.InteropServices.GuidAttribute("B8EEAA4F-5F90-42D7-9469-896D8D680F5A")]
    [System.Runtime.InteropServices.ComImportAttribute()]
    [System.Runtime.InteropServices.TypeIdentifierAttribute()]
    public interface ILFSecurableTrustee {
        
        [System.Runtime.InteropServices.DispIdAttribute(1900)]
        string Name {
            [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
            [System.Runtime.InteropServices.DispIdAttribute(1900)]
            [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)]
            get;
        }
        
        /// <summary>
        /// The enum crosses COM as its integer value, so the numbers in Trustee_Type must equal the
        /// native constants.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(1901)]
        LFSO83Lib.Trustee_Type TrusteeType {
            [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
            [System.Runtime.InteropServices.DispIdAttribute(1901)]
            get;
        }
        
        [System.Runtime.InteropServices.DispIdAttribute(1914)]
        string SID {
            [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
            [System.Runtime.InteropServices.DispIdAttribute(1914)]
            [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)]
            get;
        }
    }

    /// <summary>
    /// The scope GUID and the name "LFSO83Lib.Trustee_Type" together form the identity that type
    /// equivalence matches on, so changing either makes this enum distinct from other embedded
    /// copies.
    /// </summary>
    [System.Runtime.InteropServices.GuidAttribute("A270EBDD-8814-4395-B853-C7114B3EBDEF")]
    [System.Runtime.InteropServices.TypeIdentifierAttribute("e37eda25-6fe3-4247-a3e6-4f78f2bcba8c", "LFSO83Lib.Trustee_Type")]
    public enum Trustee_Type {
        
        /// <summary>
        /// The values 0, 1 and 2 are passed as plain integers, and an unlisted native value still
        /// arrives as an undefined member of the enum.
        /// </summary>
        TRUSTEE_LF = 0,
        
        TRUSTEE_DOMAIN = 1,
        
        TRUSTEE_LDAP = 2,
    }
    
    /// <summary>
    /// This enum carries a TypeIdentifier but no Guid attribute, so it is matched by scope GUID and
    /// name alone.
    /// </summary>
    [System.Runtime.InteropServices.TypeIdentifierAttribute("e37eda25-6fe3-4247-a3e6-4f78f2bcba8c", "LFSO83Lib.License_Type")]
    public enum License_Type {
        
        LICENSE_TYPE_NONE = 0,

        LICENSE_TYPE_FULL_USER = 1,
        
        LICENSE_TYPE_READ_ONLY = 2,
    }
}
