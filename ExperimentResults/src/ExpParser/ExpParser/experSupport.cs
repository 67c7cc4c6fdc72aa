using System;
using System.Collections.Generic;

namespace ExperimentResults
{
    /// <summary>
    /// Database record reference. Every record contains creation date.
    /// </summary>
    public class RecordReference
    {
        public RecordReference(DateTime measureDate)
        {
            this.StartDate = measureDate;
        }
        public DateTime StartDate { get; protected set; }
    }

    /// <summary>
    /// Database record reference used by MySQL ADO.NET driver.
    /// </summary>
    public class RecordRefMySql: RecordReference
    {
        /// <summary>
        /// Adds the MySQL row key. The date comes first and the key last, the reverse of the other
        /// MySql reference types below.
        /// </summary>
        public RecordRefMySql(DateTime measureDate, Int32 primaryKey) : base(measureDate)
        {
            this.PrimaryKey = primaryKey;
        }
        public Int32 PrimaryKey { get; protected set; }
    }
    
    /// <summary>
    /// Container for structured information about tray registered in database.
    /// </summary>
    public class TrayInfo
    {
        /// <summary>
        /// Starts unregistered, with Tray null and an empty mapping, so PlantsMapping is never null
        /// after this constructor alone.
        /// </summary>
        public TrayInfo(String barcode)
        {
            Barcode = barcode;
            Tray = null;
            PlantsMapping = new Dictionary<String, PlantAssignReference>();
        }
        /// <summary>
        /// Chains to the barcode constructor and then overwrites both fields. The caller's
        /// dictionary is stored by reference, so later edits on either side are shared, and a null
        /// areaAssign leaves PlantsMapping null.
        /// </summary>
        public TrayInfo(String barcode, TrayReference tray, Dictionary<String, PlantAssignReference> areaAssign)
            : this(barcode)
        {
            Tray = tray;
            PlantsMapping = areaAssign;
        }
        public String Barcode { get; protected set; }
        /// <summary>
        /// Returns bool value if tray is registered to database.
        /// </summary>
        public bool IsRegistered 
        {
            // True whenever a TrayReference has been attached; no database lookup happens here.
            get { return !(Tray == null); }
        }
        public TrayReference Tray { get; set; }
        /// <summary>
        /// Dictionary stores mapping of square areas. Key is name of area, Value is container for plant name.
        /// </summary>
        public Dictionary<String, PlantAssignReference> PlantsMapping { get; protected set; }
    }

    /// <summary>
    /// Database record reference to a registered Tray.
    /// </summary>
    public class TrayReference
    {
        public TrayReference(String barcode)
        {
            this.Barcode = barcode;
        }
        public String Barcode { get; protected set; }
    }

    /// <summary>
    /// Database record reference. It verifies that tray is registered to given period. 
    /// </summary>
    public class TrayReferenceMySql: TrayReference
    {
        /// <summary>
        /// The key comes first here, unlike RecordRefMySql where it comes last.
        /// </summary>
        public TrayReferenceMySql(Int32 primaryKey, String barcode) : base(barcode)
        {
            this.PrimaryKey = primaryKey;
        }
        public Int32 PrimaryKey { get; protected set; }
    }

    /// <summary>
    /// Reference for plant assigned to area of tray.
    /// </summary>
    public class PlantAssignReference
    {
        public PlantAssignReference(String area)
        {
            this.Area = area;
        }
        public String Area { get; protected set; }
    }

    /// <summary>
    /// Database record reference to a plant assigned to area.
    /// </summary>
    public class PlantMappingReferenceMySql: PlantAssignReference
    {
        /// <summary>
        /// Same argument order as TrayReferenceMySql: key, then area.
        /// </summary>
        public PlantMappingReferenceMySql(Int32 primaryKey, String area) : base(area)
        {
            this.PrimaryKey = primaryKey;
        }
        public Int32 PrimaryKey { get; protected set; }
    }
}

namespace ExperimentResults
{
    /// <summary>
    /// Exception that is thrown when there is a semantic problem in the structures and contents of a plant experiment.
    /// </summary>
    class ApplicationSpecificException: Exception
    {
        public ApplicationSpecificException(String message) : base(message) { }
        /// <summary>
        /// statement is a composite format string. Literal braces must be doubled, or String.Format
        /// throws FormatException before the exception exists.
        /// </summary>
        public ApplicationSpecificException(String statement, params Object[] args): base(String.Format(statement, args)) { }
    }
}
