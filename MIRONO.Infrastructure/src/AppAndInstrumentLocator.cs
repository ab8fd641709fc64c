/*
 * Finds instrument types, kits, tests, data-QC tests and controllers by identifier in collections
 * the MEF container fills through ImportMany. Each Get method scans its collection in order and
 * returns the first match. If nothing matches it throws a specific exception, so a caller never
 * receives null. Lookups depend on composition having set the collections first.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using MIRONO.Infrastructure.Interfaces;
using MIRONO.Infrastructure.Interfaces.Services;
using MIRONO.Infrastructure.Instrument.Controller;
using MIRONO.Infrastructure.Exceptions;

namespace MIRONO.Infrastructure
{
    /// <summary>
    /// Being exported as a shared part, one instance and its imported collections serve every
    /// importer of IAppAndInstrumentLocator.
    /// </summary>
    [Export(typeof(IAppAndInstrumentLocator))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    public class AppAndInstrumentLocator : IAppAndInstrumentLocator
    {
        public static Guid Xfe24Guid = new Guid("{59522478-A66D-4CD6-BB68-3597001D7193}");
        public static Guid Xfe24HGuid = new Guid("{9084FCD6-B419-4D7A-9EB5-53E579BD30A9}");
        public static Guid Xfe96Guid = new Guid("{B4658CBE-352D-4F01-8DC2-0A6CDDBA2B89}");
        public static Guid Xfe96HGuid = new Guid("{1D509D9D-C871-4EEA-9B3C-5C3D99DA4019}");
        public static Guid XfpGuid = new Guid("{b2128c40-ba7e-4ef1-ba1b-9bbccb5e5129}");
        public static Guid XfpHGuid = new Guid("{15060981-72D5-4C22-94EE-B4CF05D8D3F7}");
        public static Guid Xfe96PGuid = new Guid("{723d9963-b411-4930-a6a3-eb157fb72abb}");
        public static Guid RalriVikGuid = new Guid("{910dcc06-4551-4fbc-9b05-ba4ad44461a1}");
        public static Guid XfpEGuid = new Guid("{015bd2de-6a88-40e4-9f3d-a5d0cb755980}");
        public static Guid Xfe24PGuid = new Guid("{c1f41e85-096e-4965-bc64-ad940a2e98d7}");
        public static Guid Xfe24PHGuid = new Guid("{3c74fe5b-34e8-44c3-a9c0-7bf20f3a3bde}");

        private IEnumerable<IInstrumentType> _instruments;


        /// <summary>
        /// During composition the container assigns every exported IInstrumentType through this
        /// setter. Their enumeration order decides which one wins when two share an Id.
        /// </summary>
        [ImportMany(typeof(IInstrumentType))]
        public IEnumerable<IInstrumentType> Instruments
        {
            get { return _instruments; }
            set { _instruments = value; }
        }

        private IEnumerable<IKit> _apps;

        [ImportMany(typeof(IKit))]
        public IEnumerable<IKit> Apps
        {
            get { return _apps; }
            set { _apps = value; }
        }

        private IEnumerable<ITestInterface> _tests;

        [ImportMany(typeof(ITestInterface))]
        public IEnumerable<ITestInterface> Tests
        {
            get { return _tests; }
            set { _tests = value; }
        }

        private IEnumerable<IDataQCTestInterface> _dataQCTests;

        [ImportMany(typeof(IDataQCTestInterface))]
        public IEnumerable<IDataQCTestInterface> DataQCTests
        {
            get { return _dataQCTests; }
            set { _dataQCTests = value; }
        }

        private IEnumerable<IInstrumentController> _controllers;

        [ImportMany(typeof(IInstrumentController))]
        public IEnumerable<IInstrumentController> Controllers
        {
            get { return _controllers; }
            set { _controllers = value; }
        }

        /// <summary>
        /// Both names are lowercased before comparing, so "xfe96" finds a controller named "XFE96".
        /// The name must not be null, since ToLower is called on it. When no controller matches,
        /// the exception carries the requested name.
        /// </summary>
        public IInstrumentController GetController(string name)
        {
            IInstrumentController retval = null;
            foreach (IInstrumentController c in _controllers)
            {
                // ToLower uses the current culture, so the match can vary with the culture of the
                // running thread.
                if (String.Equals(c.Name.ToLower(), name.ToLower()))
                {
                    retval = c;
                    break;
                }
            }
            if (retval == null)
            {
                throw new XfeMissingControllerException(name);
            }
            return retval;
        }

        /// <summary>
        /// Compares Guid values exactly and stops at the first equal Id. When nothing matches, the
        /// Guid's string form goes into the exception.
        /// </summary>
        public IInstrumentType GetInstrument(Guid guid)
        {
            IInstrumentType retval = null;
            foreach (IInstrumentType c in _instruments)
            {
                if (c.Id == guid)
                {
                    retval = c;
                    break;
                }
            }
            if (retval == null)
            {
                throw new XfeMissingInstrumentException(guid.ToString());
            }
            return retval;
        }

        /// <summary>
        /// Works the same way as GetInstrument but over the imported kits, throwing the
        /// kit-specific exception on a miss.
        /// </summary>
        public IKit GetApp(Guid guid)
        {
            IKit retval = null;
            foreach (IKit c in _apps)
            {
                if (c.Id == guid)
                {
                    retval = c;
                    break;
                }
            }
            if (retval == null)
            {
                throw new XfeMissingKitException(guid.ToString());
            }
            return retval;
        }

        /// <summary>
        /// Matches on TestId rather than Id.
        /// </summary>
        public ITestInterface GetTest(Guid guid)
        {
            ITestInterface retval = null;
            foreach (ITestInterface c in _tests)
            {
                if (c.TestId == guid)
                {                    
                    retval = c;
                    break;
                }
            }
            if (retval == null)
            {
                throw new XfeMissingTestException(guid.ToString());
            }
            return retval;
        }

        /// <summary>
        /// Throws the same exception type as GetTest. A caller that catches it cannot tell from the
        /// type alone whether a test or a data-QC test was missing.
        /// </summary>
        public IDataQCTestInterface GetDataQCTest(Guid guid)
        {
            IDataQCTestInterface retval = null;
            foreach (IDataQCTestInterface c in _dataQCTests)
            {
                if (c.TestId == guid)
                {
                    retval = c;
                    break;
                }
            }
            if (retval == null)
            {
                throw new XfeMissingTestException(guid.ToString());
            }
            return retval;
        }
    }
}
