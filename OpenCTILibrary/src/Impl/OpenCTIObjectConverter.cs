/*
 * Maps the CTI entity classes to and from the dictionaries that JavaScriptSerializer uses for JSON
 * objects. Writing copies every public property by reflection under its own name. Reading switches
 * on the target type's full name and rebuilds each entity from fixed keys, handing nested values
 * back to the serializer, so they come back through this converter when it is registered. The key
 * strings in Deserialize therefore have to match the property names that Serialize emits.
 */
using System;
using System.Reflection;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Lifetime;
using System.Collections.Generic;
using System.Collections;
using log4net;
using System.Web.Script.Serialization;
using OpenCTILibrary.Domain.Entities;
using OpenCTILibrary.Domain.Aggregates;

namespace OpenCTILibrary.Impl
{
    /// <summary>
    /// Takes part only once registered on a JavaScriptSerializer through RegisterConverters;
    /// SupportedTypes then routes every listed type through Serialize and Deserialize.
    /// </summary>
    public class OpenCTIObjectConverter : JavaScriptConverter
    {
        #region Variables

        public override IEnumerable<Type> SupportedTypes
        {
            // OpenCTISettings is a list, which the serializer writes as a JSON array of
            // OpenCTISetting (WSCom reads the settings as a List<OpenCTISetting>).
            get { return new List<Type>(new Type[] { typeof(OpenCTIObject), typeof(OpenCTIObject_Action), typeof(OpenCTIObject_Call), typeof(OpenCTIObject_Head), typeof(OpenCTIObject_Number), typeof(OpenCTISetting) }); }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Mapped to JSON
        /// </summary>
        /// <param name="obj">The object to serialize.</param>
        /// <param name="serializer">The serializer.</param>
        public override IDictionary<string, object> Serialize(object obj, JavaScriptSerializer serializer)
        {
            Dictionary<string, object> result = new Dictionary<string, object>();

            // GetProperties returns the public properties, so each one becomes a key whatever its
            // type; nested entities and collections stay objects for the serializer to convert in
            // turn.
            PropertyInfo[] pArr = obj.GetType().GetProperties();

            foreach (PropertyInfo p in pArr)
            {
                // Values are stored as they are, null included, so a missing call or number is
                // written as JSON null.
                result.Add(p.Name, p.GetValue(obj, null));
            }
            return result;
        }

        /// <summary>
        /// Mapped from JSON
        /// </summary>
        /// <param name="dictionary"></param>
        /// <param name="type"></param>
        public override object Deserialize(IDictionary<string, object> dictionary, Type type, JavaScriptSerializer serializer)
        {
            object result = null;

            // A null dictionary yields null, as does any type not named in the switch.
            if (dictionary != null)
            {
                // Matches on the namespace-qualified type name, so renaming or moving an entity
                // class makes it fall through to null.
                switch (type.ToString())
                {
                    case "OpenCTILibrary.Domain.Entities.OpenCTIObject":
                        #region OpenCTIObject
                        OpenCTIObject openCTIObject = new OpenCTIObject();
                        // Each key is read with the indexer, so a JSON object that lacks any
                        // listed property throws KeyNotFoundException instead of leaving the
                        // property unset.
                        openCTIObject.Head = serializer.ConvertToType<OpenCTIObject_Head>(dictionary["Head"]);

                        openCTIObject.Actions = new OpenCTIObject_Actions();
                        // JavaScriptSerializer hands JSON arrays over as ArrayList; each element
                        // is a dictionary, converted one action at a time in array order.
                        ArrayList actions = dictionary["Actions"] as ArrayList;
                        foreach (var action in actions)
                        {
                            openCTIObject.Actions.Add(serializer.ConvertToType<OpenCTIObject_Action>(action));
                        } // END foreach
                        
                        result = openCTIObject;
                        #endregion
                        break;
                    case "OpenCTILibrary.Domain.Entities.OpenCTIObject_Head":
                        #region OpenCTIObject_Head
                        // OCTISettings arrives as a JSON object of string pairs and becomes a
                        // Dictionary<string, string>; DALRIVIKStatus is converted to int.
                        result = new OpenCTIObject_Head()
                        {
                            Username = serializer.ConvertToType<string>(dictionary["Username"]),
                            Version = serializer.ConvertToType<string>(dictionary["Version"]),
                            DALRIVIKStatus = serializer.ConvertToType<int>(dictionary["DALRIVIKStatus"]),
                            StatusText = serializer.ConvertToType<string>(dictionary["StatusText"]),
                            OCTISettings = serializer.ConvertToType<Dictionary<string, string>>(dictionary["OCTISettings"]),
                        };
                        #endregion
                        break;
                    case "OpenCTILibrary.Domain.Entities.OpenCTIObject_Action":
                        #region OpenCTIObject_Action
                        // For input such as {Perform: 10, Call: {...}, Params: {}}, Perform
                        // becomes 10, and Call is rebuilt through the serializer by the
                        // OpenCTIObject_Call case below.
                        result = new OpenCTIObject_Action()
                        {
                            Perform = serializer.ConvertToType<int>(dictionary["Perform"]),
                            Call = serializer.ConvertToType<OpenCTIObject_Call>(dictionary["Call"]),
                            Params = serializer.ConvertToType<Dictionary<string, string>>(dictionary["Params"]),
                        };
                        #endregion
                        break;
                    case "OpenCTILibrary.Domain.Entities.OpenCTIObject_Call":
                        #region OpenCTIObject_Call
                        // All fifteen keys must be present; CallerNumber and DialedNumber recurse
                        // into the OpenCTIObject_Number case, and the two transfer flags convert
                        // to bool.
                        result = new OpenCTIObject_Call()
                        {
                            CallDirection = serializer.ConvertToType<int>(dictionary["CallDirection"]),
                            CallerNumber = serializer.ConvertToType<OpenCTIObject_Number>(dictionary["CallerNumber"]),
                            CallId = serializer.ConvertToType<string>(dictionary["CallId"]),
                            DialedNumber = serializer.ConvertToType<OpenCTIObject_Number>(dictionary["DialedNumber"]),
                            WhoId = serializer.ConvertToType<string>(dictionary["WhoId"]),
                            WhoName = serializer.ConvertToType<string>(dictionary["WhoName"]),
                            WhoType = serializer.ConvertToType<string>(dictionary["WhoType"]),
                            WhatId = serializer.ConvertToType<string>(dictionary["WhatId"]),
                            WhatName = serializer.ConvertToType<string>(dictionary["WhatName"]),
                            WhatType = serializer.ConvertToType<string>(dictionary["WhatType"]),
                            IsOnTransfer = serializer.ConvertToType<bool>(dictionary["IsOnTransfer"]),
                            IsOnOneStepTransfer = serializer.ConvertToType<bool>(dictionary["IsOnOneStepTransfer"]),
                            TransferedTo = serializer.ConvertToType<string>(dictionary["TransferedTo"]),
                            DialedSFNumber = serializer.ConvertToType<string>(dictionary["DialedSFNumber"]),
                            Params = serializer.ConvertToType<Dictionary<string, string>>(dictionary["Params"]),
                        };
                        #endregion
                        break;
                    case "OpenCTILibrary.Domain.Entities.OpenCTIObject_Number":
                        #region OpenCTIObject_Number
                        // Number is read as sent, alongside its parts; nothing here joins
                        // CountryCode, AreaCode and LocalNumber into it.
                        result = new OpenCTIObject_Number()
                        {
                            AreaCode = serializer.ConvertToType<string>(dictionary["AreaCode"]),
                            CountryCode = serializer.ConvertToType<string>(dictionary["CountryCode"]),
                            LocalNumber = serializer.ConvertToType<string>(dictionary["LocalNumber"]),
                            Number = serializer.ConvertToType<string>(dictionary["Number"]),
                            Params = serializer.ConvertToType<Dictionary<string, string>>(dictionary["Params"]),
                        };
                        #endregion
                        break;
                    case "OpenCTILibrary.Domain.Entities.OpenCTISetting":
                        #region OpenCTISetting
                        // Builds one setting from its Key and Value pair, the element form of the
                        // settings array described above.
                        result = new OpenCTISetting()
                        {
                            Key = serializer.ConvertToType<string>(dictionary["Key"]),
                            Value = serializer.ConvertToType<string>(dictionary["Value"]),
                        };
                        #endregion
                        break;
                }

            }
            // Stays null unless one of the cases above matched.
            return result;
        }

        #endregion
    }
}
