namespace WindowsService
{
    /// <summary>
    /// Represents a version identifier of the form major.minor,
    /// parsed from a dotted version string.
    /// 
    /// The main purpose of this class is to provide an object that represents
    /// a version identifier that can be compared with another version identifier
    /// with respect to "less than" or "greater than."
    /// </summary>
    public class Version
    {
        readonly string m_sVersionOrig;

        readonly int m_iMajorVersion;
        readonly int m_iMinorVersion;

        /// <summary>
        /// Construct a version from a dotted version string
        /// </summary>
        /// <param name="sVersion"></param>
        public Version(string sVersion)
        {
            m_sVersionOrig = sVersion;

            // A null sVersion throws from Split.
            m_iMajorVersion = ParseMajorVersion(sVersion);
            m_iMinorVersion = ParseMinorVersion(sVersion);
        }

        /// <summary>
        /// A null first sorts before any version, and two nulls compare equal.
        /// </summary>
        public static int Compare(Version first, Version second)
        {
            if (first is null)
            {
                return (second is null) ? 0 : -1;
            }
            return first.CompareTo(second);
        }

        public static bool operator <(Version first, Version second)
        {
            return (Compare(first, second) < 0);
        }

        public static bool operator >(Version first, Version second)
        {
            return (Compare(first, second) > 0);
        }

        public static bool operator ==(Version a, Version b)
        {
            if (System.Object.ReferenceEquals(a, b))
            {
                return true;
            }
            if (((object)a == null) || ((object)b == null))
            {
                return false;
            }
            return (a.CompareTo(b) == 0);
        }

        public static bool operator !=(Version a, Version b)
        {
            return !(a == b);
        }

        public override bool Equals(object obj)
        {
            Version that = obj as Version;
            return (that != null) && (this == that);
        }

        public override int GetHashCode()
        {
            // Uses the same two fields as equality, so versions that compare equal hash equally.
            return (m_iMajorVersion, m_iMinorVersion).GetHashCode();
        }

        public override string ToString()
        {
            // Rebuilt from the parsed numbers, so "10.06.3" prints as "10.6".
            return m_iMajorVersion + "." + m_iMinorVersion;
        }

        /// <summary>
        /// Compares this pair with another version pair with respect to order.
        /// </summary>
        /// <param name="that">The other object that this object is to be
        /// compared against with respect to order.
        /// </param>
        /// <returns>
        /// A negative number is returned if either or both of the following
        /// two conditions holds:
        /// <ul type="disc">
        /// <li> This object's major version is less than
        /// that object's major version.  
        /// <li> Both this and that object have the same major version and
        /// also this object's minor version is less than
        /// that object's minor version.
        /// </ul>
        /// 
        /// Positive one is returned if at least one of the
        /// following two conditions holds:
        /// <ul type="disc">
        /// <li> This object's major version is greater than that object's
        /// major version.
        /// <li> Both this and that object have the same 
        /// major version and also this object's minor
        /// version is greater than that object's
        /// minor version. 
        /// </ul>
        /// 
        /// Zero is returned if this object
        /// has the same major and minor version as that object.
        /// </returns>
        public int CompareTo(Version that)
        {
            // Any version sorts after null.
            if (that is null)
            {
                return 1;
            }

            if (ReferenceEquals(that, this))
            {
                return 0;
            }
            if (this.m_iMajorVersion > that.m_iMajorVersion)
            {
                return 1;
            }
            if (this.m_iMajorVersion < that.m_iMajorVersion)
            {
                return -1;
            }
            if (this.m_iMinorVersion > that.m_iMinorVersion)
            {
                return 1;
            }
            if (this.m_iMinorVersion < that.m_iMinorVersion)
            {
                return -1;
            }

            return 0;
        }

        /// <summary>
        /// eg. 10.7.2 --> 7
        /// eg. 10.6.12 --> 6
        /// </summary>
        /// <param name="sVersionString"></param>
        /// <returns></returns>
        public static int ParseMinorVersion(string sVersionString)
        {
            // A missing or non-numeric minor part gives 0: both "10" and "10.x" yield 0.
            string[] values = sVersionString.Split('.');

            if (values.Length >= 2 && int.TryParse(values[1], out int iMinorVersion))
            {
                return iMinorVersion;
            }
            return 0;
        }

        /// <summary>
        /// A non-numeric major, as in "" or "abc", gives -1, so such a version sorts below any
        /// parsed one.
        /// </summary>
        public static int ParseMajorVersion(string sVersionString)
        {
            string[] values = sVersionString.Split('.');

            if (values.Length >= 1 && int.TryParse(values[0], out int iMajorVersion))
            {
                return iMajorVersion;
            }
            return -1;
        }
    }
}
