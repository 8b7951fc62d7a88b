/*
 * Reads the CIP identity attributes of a connected device and compares them with an expected
 * identity loaded from DTM settings. Initialize must run first: it registers XML namespace
 * prefixes and loads the expected identity, and only after it succeeds does VerifyConnectedDevice
 * accept calls. Verification builds a Get Attributes All request addressed to class 1, instance 1,
 * sends it through the communication handler, maps the reply onto a typed attribute list and
 * copies the values into ConnectedDeviceType. Failures while sending, mapping or comparing are
 * logged rather than thrown, so a failed read yields false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Fdt.Communication.Cip;
using Fdt.Cip;
using TORBEVEX.Exceptions;
using TORBEVEX.UtilityLib;
using Schneider.CIPLibrary.Communication.Cip.CipModeling;
using Schneider.CIPLibrary.Communication.Cip.CipModeling.CipAttributeTypes;
using Schneider.CIPLibrary.Communication.Cip.CipModeling.CipAttributeTypes.CipElementaryAttributeTypes;
using Schneider.CIPLibrary.Communication.Cip.Transactions;


namespace TORBEVEX.CipCommunication
{
   internal class DeviceTypeChecker
   {
      /// <summary>
      /// Filled with prefix-to-schema mappings by SetupXmlNameSpaceManager during Initialize.
      /// </summary>
      readonly XmlNamespaceManager _xmlNameSpaceManager = new XmlNamespaceManager(new NameTable ());


      internal DeviceTypeChecker ()
      {
         IsInitialized = false;
      }


      #region Properties

      internal bool IsInitialized { get; private set; }

      internal DeviceIdentInfo ExpectedDeviceType { get; private set; }

      internal DeviceIdentInfo ConnectedDeviceType { get; private set; }
      #endregion


      #region Methods

      /// <summary>
      /// If loading the expected identity throws, IsInitialized stays false and later verification
      /// calls keep throwing.
      /// </summary>
      internal void Initialize (DtmSettingsReader dtmSettingsReader)
      {
         SetupXmlNameSpaceManager ();
         LoadExpectedDeviceCriteria (dtmSettingsReader);
         IsInitialized = true;
      }

      internal bool VerifyConnectedDevice (CipCommunicationHandler cipCommunicationHandler)
      {
         // These checks sit outside the try block, so an uninitialized checker or a null handler
         // reaches the caller as an exception instead of a false result.
         CheckIfInitialized ();

         if (cipCommunicationHandler == null)
         {
            throw new FxmException ("The specified CipCommunicationHandler instance is null!");
         }

         // Cleared first so that values from an earlier successful read cannot feed the comparison
         // when this read fails.
         ConnectedDeviceType = null;
         bool deviceTypeMatch = false;

         try
         {
            GetAttributesAllTransactionBuilder transactionBuilder = CreateTransactionBuilder ();
            CipTransactionRequest request = transactionBuilder.CreateTransactionRequest ();
            CipTransactionResponse response = cipCommunicationHandler.SendExplicitMessage (request);

            // HandleTransactionResponse logs its own errors, so a malformed reply leaves
            // ConnectedDeviceType null and the comparison below returns false.
            HandleTransactionResponse (response, transactionBuilder);

            deviceTypeMatch = IsExpectedDeviceType ();
         }
         catch (FxmException fxmException)
         {
            FxmExceptionHandler.LogException (fxmException);
         }
#pragma warning disable RCS1075 //Avoid empty catch clause that catches System.Exception.
         catch (Exception exception)
#pragma warning restore RCS1075 //Avoid empty catch clause that catches System.Exception.
         {
            FxmExceptionHandler.LogSystemException (exception);
         }

         return deviceTypeMatch;
      }
      #endregion


      #region Private methods

      void CheckIfInitialized ()
      {
         if (!IsInitialized)
         {
            throw new FxmException ("DeviceTypeChecker instance has NOT been initialized yet!");
         }
      }

      void SetupXmlNameSpaceManager ()
      {
         _xmlNameSpaceManager.AddNamespace ("fdt", "x-schema:FDTDataTypesSchema.xml");
         _xmlNameSpaceManager.AddNamespace ("DevId", "x-schema:FDTCIPDeviceTypeIdentSchema.xml");
         _xmlNameSpaceManager.AddNamespace ("cipident", "x-schema:FDTCIPIdentSchema.xml");
         _xmlNameSpaceManager.AddNamespace ("ident", "x-schema:DTMIdentSchema.xml");
         _xmlNameSpaceManager.AddNamespace ("cip", "x-schema:DTMCIPDataTypeSchema.xml");
      }

      void LoadExpectedDeviceCriteria (DtmSettingsReader dtmSettingsReader)
      {
         try
         {
            ExpectedDeviceType = dtmSettingsReader.GetDeviceIdentityInfo ();
         }
         catch (Exception exception)
         {
            // Wraps any reader failure so Initialize callers see only FxmException.
            throw new FxmException ("Failed to load the expected device type!", exception);
         }
      }

      GetAttributesAllTransactionBuilder CreateTransactionBuilder ()
      {
         // HandleTransactionResponse reads values by list position, so the order here, attributes
         // 1 to 7, must match the indexes used there; Status at index 4 is requested and mapped
         // but not copied.
         List<CipAttribute> attributeList = new List<CipAttribute>
         {
            new CipUIntAttribute (1, CipAttributeType.Read, CipAttributeAccessRule.NotApplicable), //Vendor Id
            new CipUIntAttribute (2, CipAttributeType.Read, CipAttributeAccessRule.NotApplicable), //Device Type
            new CipUIntAttribute (3, CipAttributeType.Read, CipAttributeAccessRule.NotApplicable), //Product Code

            new CipStructureAttribute (4, CipAttributeType.Read, CipAttributeAccessRule.NotApplicable,
                                       new List<CipAttribute>
                                       {
                                          new CipUSIntAttribute (),      //Major Revision
                                          new CipUSIntAttribute (),      //Minor Revision
                                       }),

            new CipWordAttribute (5, CipAttributeType.Read, CipAttributeAccessRule.NotApplicable), //Status
            new CipUDIntAttribute (6, CipAttributeType.Read, CipAttributeAccessRule.NotApplicable),//Serial Number
            new CipShortStringAttribute (7, CipAttributeType.Read, CipAttributeAccessRule.NotApplicable),//Product Name
         };

         // Class 1, instance 1 is the CIP Identity object, whose attributes 1 to 7 the list above
         // describes.
         GetAttributesAllTransactionBuilder transactionBuilder = new GetAttributesAllTransactionBuilder (attributeList)
         {
            Address = new ObjectAddress (new ObjectId (1, 1))
         };

         return transactionBuilder;
      }

      void HandleTransactionResponse (CipTransactionResponse response, GetAttributesAllTransactionBuilder transactionBuilder)
      {
         try
         {
            transactionBuilder.MapTransactionResponse (response);

            List<CipAttribute> attributeList = transactionBuilder.AttributeList;

            // Index 3 holds attribute 4, a structure whose members are major revision then minor
            // revision.
            CipStructureAttribute revisionInfo = (CipStructureAttribute)attributeList.ElementAtOrDefault (3);

            // A wrong cast or a missing element here throws inside the try, so ConnectedDeviceType
            // stays null.
            ConnectedDeviceType = new DeviceIdentInfo
            {
               VendorId = ((CipUIntAttribute)attributeList.ElementAtOrDefault (0)).Value,
               DeviceType = ((CipUIntAttribute)attributeList.ElementAtOrDefault (1)).Value,
               ProductCode = ((CipUIntAttribute)attributeList.ElementAtOrDefault (2)).Value,
               MajorRevision = ((CipUSIntAttribute)revisionInfo.Members.ElementAtOrDefault (0)).Value,
               MinorRevision = ((CipUSIntAttribute)revisionInfo.Members.ElementAtOrDefault (1)).Value,
               SerialNumber = ((CipUDIntAttribute)attributeList.ElementAtOrDefault (5)).Value,
               ProductName = ((CipShortStringAttribute)attributeList.ElementAtOrDefault (6)).Value.Text
            };
         }
         catch (Exception exception)
         {
            FxmExceptionHandler.LogSystemException (exception);
         }
      }

      bool IsExpectedDeviceType ()
      {
         // Either side can be null, for example after a failed read, and that counts as a
         // mismatch.
         if (ExpectedDeviceType == null || ConnectedDeviceType == null)
         {
            return false;
         }

         // Minor revision, serial number and product name are not compared; an expected revision
         // 2.1 matches a connected 2.7 but not 3.1.
         return ConnectedDeviceType.VendorId == ExpectedDeviceType.VendorId &&
                ConnectedDeviceType.DeviceType == ExpectedDeviceType.DeviceType &&
                ConnectedDeviceType.ProductCode == ExpectedDeviceType.ProductCode &&
                ConnectedDeviceType.MajorRevision == ExpectedDeviceType.MajorRevision;
      }
      #endregion
   }
}
