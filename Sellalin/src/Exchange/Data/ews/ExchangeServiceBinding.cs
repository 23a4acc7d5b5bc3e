/*
 * Maps, for XmlSerializer and the ASP.NET SOAP client, the part of the Exchange Web Services XML
 * that the application uses: FindItem, GetItem and ConvertId with their requests and replies.
 * ExchangeServiceBinding sends a request object as the whole SOAP body, adds the impersonation and
 * version headers held in its public fields, and reads the reply body back into the matching
 * response type. The other classes mirror the service's elements: attributes choose element names,
 * namespaces and, for abstract bases, which concrete class stands for which element. Unknown
 * elements in a reply are skipped, but unknown enum values make deserialization throw.
 */
using System;
using System.Web.Services;
using System.Web.Services.Description;
using System.Web.Services.Protocols;
using System.Xml.Serialization;

namespace Sellalin.Exchange.Data.ews
{
    /// <summary>
    /// Every class below is serialized into one of these two XML namespaces, messages for the
    /// operation envelopes and types for the shared data, and elements are matched by namespace as
    /// well as by name.
    /// </summary>
    internal static class EwsNamespace
    {
        public const string Messages = "http://schemas.microsoft.com/exchange/services/2006/messages";
        public const string Types = "http://schemas.microsoft.com/exchange/services/2006/types";
    }

    /// <summary>
    /// SOAP client of Exchange Web Services (exchange.asmx), for the operations that the calendar
    /// views call.
    /// </summary>
    [WebServiceBinding(Name = "ExchangeServiceBinding", Namespace = EwsNamespace.Messages)]
    [XmlInclude(typeof(BaseItemIdType))]
    [XmlInclude(typeof(BaseFolderIdType))]
    [XmlInclude(typeof(BasePathToElementType))]
    [XmlInclude(typeof(AlternateIdBaseType))]
    public class ExchangeServiceBinding : SoapHttpClientProtocol
    {
        /// <summary>
        /// Both fields are sent as SOAP headers on every call, per the SoapHeader attributes on
        /// each method; the EWSDataProvider constructor always sets RequestServerVersionValue.
        /// </summary>
        public ExchangeImpersonationType ExchangeImpersonation;
        public RequestServerVersion RequestServerVersionValue;

        /// <summary>
        /// Bare style with literal use makes the serialized FindItemType, as a FindItem element,
        /// the whole SOAP body and reads the FindItemResponse element as the whole reply. Invoke
        /// returns the output values as an array whose first entry is the response, and a SOAP
        /// fault surfaces as a SoapException instead.
        /// </summary>
        [SoapHeader("ExchangeImpersonation")]
        [SoapHeader("RequestServerVersionValue")]
        [SoapDocumentMethod(EwsNamespace.Messages + "/FindItem", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Bare)]
        [return: XmlElement("FindItemResponse", Namespace = EwsNamespace.Messages)]
        public FindItemResponseType FindItem([XmlElement("FindItem", Namespace = EwsNamespace.Messages)] FindItemType FindItem1)
        {
            return (FindItemResponseType)Invoke("FindItem", new object[] { FindItem1 })[0];
        }

        /// <summary>
        /// Same pattern as FindItem, with GetItemType in and GetItemResponseType out.
        /// </summary>
        [SoapHeader("ExchangeImpersonation")]
        [SoapHeader("RequestServerVersionValue")]
        [SoapDocumentMethod(EwsNamespace.Messages + "/GetItem", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Bare)]
        [return: XmlElement("GetItemResponse", Namespace = EwsNamespace.Messages)]
        public GetItemResponseType GetItem([XmlElement("GetItem", Namespace = EwsNamespace.Messages)] GetItemType GetItem1)
        {
            return (GetItemResponseType)Invoke("GetItem", new object[] { GetItem1 })[0];
        }

        /// <summary>
        /// Same pattern again, with ConvertIdType in and ConvertIdResponseType out.
        /// </summary>
        [SoapHeader("ExchangeImpersonation")]
        [SoapHeader("RequestServerVersionValue")]
        [SoapDocumentMethod(EwsNamespace.Messages + "/ConvertId", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Bare)]
        [return: XmlElement("ConvertIdResponse", Namespace = EwsNamespace.Messages)]
        public ConvertIdResponseType ConvertId([XmlElement("ConvertId", Namespace = EwsNamespace.Messages)] ConvertIdType ConvertId1)
        {
            return (ConvertIdResponseType)Invoke("ConvertId", new object[] { ConvertId1 })[0];
        }
    }

    #region headers

    /// <summary>
    /// Serialized as the ExchangeImpersonation header element in the types namespace.
    /// </summary>
    [XmlType(Namespace = EwsNamespace.Types)]
    [XmlRoot(Namespace = EwsNamespace.Types, IsNullable = false)]
    public class ExchangeImpersonationType : SoapHeader
    {
        public ConnectingSIDType ConnectingSID;
    }

    [XmlType(Namespace = EwsNamespace.Types)]
    public class ConnectingSIDType
    {
        public string SID;
    }

    [XmlType(Namespace = EwsNamespace.Types)]
    [XmlRoot(Namespace = EwsNamespace.Types, IsNullable = false)]
    public class RequestServerVersion : SoapHeader
    {
        /// <summary>
        /// Written as an attribute, so the header carries only the version member's name, for
        /// example Exchange2007_SP1.
        /// </summary>
        [XmlAttribute]
        public ExchangeVersionType Version;
    }

    /// <summary>
    /// Enum member names here and below are the literal values written to and read from the XML, so
    /// renaming a member changes what the server receives or breaks reading.
    /// </summary>
    [XmlType(Namespace = EwsNamespace.Types)]
    public enum ExchangeVersionType
    {
        Exchange2007,
        Exchange2007_SP1,
        Exchange2010
    }

    #endregion

    #region requests

    [XmlType(Namespace = EwsNamespace.Messages)]
    public class FindItemType
    {
        /// <summary>
        /// Tells the server which properties to return for each found item.
        /// </summary>
        public ItemResponseShapeType ItemShape;

        /// <summary>
        /// The paging object is written as a CalendarView element, the only view class mapped.
        /// </summary>
        [XmlElement("CalendarView", typeof(CalendarViewType))]
        public BasePagingType Item;

        /// <summary>
        /// Each entry is written as a DistinguishedFolderId or a FolderId element according to its
        /// runtime class.
        /// </summary>
        [XmlArrayItem("DistinguishedFolderId", typeof(DistinguishedFolderIdType), Namespace = EwsNamespace.Types, IsNullable = false)]
        [XmlArrayItem("FolderId", typeof(FolderIdType), Namespace = EwsNamespace.Types, IsNullable = false)]
        public BaseFolderIdType[] ParentFolderIds;

        /// <summary>
        /// An enum attribute without a Specified flag is always written, so Shallow, the zero
        /// value, goes out unless another value is set.
        /// </summary>
        [XmlAttribute]
        public ItemQueryTraversalType Traversal;
    }

    [XmlType(Namespace = EwsNamespace.Messages)]
    public class GetItemType
    {
        public ItemResponseShapeType ItemShape;

        /// <summary>
        /// Ids are written as ItemId elements; ItemIdType is the only id class mapped.
        /// </summary>
        [XmlArrayItem("ItemId", typeof(ItemIdType), Namespace = EwsNamespace.Types, IsNullable = false)]
        public BaseItemIdType[] ItemIds;
    }

    [XmlType(Namespace = EwsNamespace.Messages)]
    public class ConvertIdType
    {
        [XmlArrayItem("AlternateId", typeof(AlternateIdType), Namespace = EwsNamespace.Types, IsNullable = false)]
        public AlternateIdBaseType[] SourceIds;

        /// <summary>
        /// The format the converted ids are wanted in, while Format on each source id names the
        /// format it is given in.
        /// </summary>
        [XmlAttribute]
        public IdFormatType DestinationFormat;
    }

    [XmlType(Namespace = EwsNamespace.Types)]
    public class ItemResponseShapeType
    {
        /// <summary>
        /// No Specified flag either, so IdOnly, the zero value, is sent when nothing is set.
        /// </summary>
        public DefaultShapeNamesType BaseShape;

        /// <summary>
        /// Entries become FieldURI or ExtendedFieldURI elements, chosen by each entry's class.
        /// </summary>
        [XmlArrayItem("FieldURI", typeof(PathToUnindexedFieldType), IsNullable = false)]
        [XmlArrayItem("ExtendedFieldURI", typeof(PathToExtendedFieldType), IsNullable = false)]
        public BasePathToElementType[] AdditionalProperties;
    }

    [XmlType(Namespace = EwsNamespace.Types)]
    public enum DefaultShapeNamesType
    {
        IdOnly,
        Default,
        AllProperties
    }

    [XmlInclude(typeof(PathToUnindexedFieldType))]
    [XmlInclude(typeof(PathToExtendedFieldType))]
    [XmlType(Namespace = EwsNamespace.Types)]
    public abstract class BasePathToElementType
    {
    }

    [XmlType(Namespace = EwsNamespace.Types)]
    public class PathToUnindexedFieldType : BasePathToElementType
    {
        [XmlAttribute]
        public UnindexedFieldURIType FieldURI;
    }

    [XmlType(Namespace = EwsNamespace.Types)]
    public enum UnindexedFieldURIType
    {
        /// <summary>
        /// XmlEnum supplies the wire value, since a C# member name cannot contain the colon.
        /// </summary>
        [XmlEnum("item:Categories")]
        itemCategories
    }

    [XmlType(Namespace = EwsNamespace.Types)]
    public class PathToExtendedFieldType : BasePathToElementType
    {
        /// <summary>
        /// The tag string is sent exactly as given, with no checking here.
        /// </summary>
        [XmlAttribute]
        public string PropertyTag;

        [XmlAttribute]
        public MapiPropertyTypeType PropertyType;
    }

    [XmlType(Namespace = EwsNamespace.Types)]
    public enum MapiPropertyTypeType
    {
        String
    }

    [XmlInclude(typeof(CalendarViewType))]
    [XmlType(Namespace = EwsNamespace.Types)]
    public abstract class BasePagingType
    {
    }

    [XmlType(Namespace = EwsNamespace.Types)]
    public class CalendarViewType : BasePagingType
    {
        /// <summary>
        /// XmlSerializer writes these as xs:dateTime with an offset that depends on each value's
        /// DateTimeKind, so the kind decides which moment the server sees.
        /// </summary>
        [XmlAttribute]
        public DateTime StartDate;

        [XmlAttribute]
        public DateTime EndDate;
    }

    [XmlType(Namespace = EwsNamespace.Types)]
    public enum ItemQueryTraversalType
    {
        Shallow,
        SoftDeleted,
        Associated
    }

    [XmlInclude(typeof(FolderIdType))]
    [XmlInclude(typeof(DistinguishedFolderIdType))]
    [XmlType(Namespace = EwsNamespace.Types)]
    public abstract class BaseFolderIdType
    {
    }

    [XmlType(Namespace = EwsNamespace.Types)]
    public class FolderIdType : BaseFolderIdType
    {
        [XmlAttribute]
        public string Id;

        [XmlAttribute]
        public string ChangeKey;
    }

    [XmlType(Namespace = EwsNamespace.Types)]
    public class DistinguishedFolderIdType : BaseFolderIdType
    {
        /// <summary>
        /// A null Mailbox is simply left out of the element.
        /// </summary>
        public EmailAddressType Mailbox;

        [XmlAttribute]
        public DistinguishedFolderIdNameType Id;
    }

    [XmlType(Namespace = EwsNamespace.Types)]
    public enum DistinguishedFolderIdNameType
    {
        calendar
    }

    [XmlType(Namespace = EwsNamespace.Types)]
    public class EmailAddressType
    {
        public string Name;
        public string EmailAddress;
    }

    [XmlInclude(typeof(AlternateIdType))]
    [XmlType(Namespace = EwsNamespace.Types)]
    public abstract class AlternateIdBaseType
    {
        [XmlAttribute]
        public IdFormatType Format;
    }

    [XmlType(Namespace = EwsNamespace.Types)]
    public class AlternateIdType : AlternateIdBaseType
    {
        /// <summary>
        /// Id and Mailbox are written as attributes beside the Format inherited from the base
        /// class.
        /// </summary>
        [XmlAttribute]
        public string Id;

        [XmlAttribute]
        public string Mailbox;
    }

    [XmlType(Namespace = EwsNamespace.Types)]
    public enum IdFormatType
    {
        EwsLegacyId,
        EwsId,
        EntryId,
        HexEntryId,
        StoreId,
        OwaId
    }

    #endregion

    #region responses

    [XmlType(Namespace = EwsNamespace.Messages)]
    public class BaseResponseMessageType
    {
        /// <summary>
        /// Holds the reply's response messages; callers read the entries of Items.
        /// </summary>
        public ArrayOfResponseMessagesType ResponseMessages;
    }

    [XmlType(Namespace = EwsNamespace.Messages)]
    public class FindItemResponseType : BaseResponseMessageType
    {
    }

    [XmlType(Namespace = EwsNamespace.Messages)]
    public class GetItemResponseType : BaseResponseMessageType
    {
    }

    [XmlType(Namespace = EwsNamespace.Messages)]
    public class ConvertIdResponseType : BaseResponseMessageType
    {
    }

    [XmlType(Namespace = EwsNamespace.Messages)]
    public class ArrayOfResponseMessagesType
    {
        /// <summary>
        /// On reading, the element name picks the class, so each entry must be cast to
        /// FindItemResponseMessageType, ItemInfoResponseMessageType or ConvertIdResponseMessageType
        /// to match the operation that was called.
        /// </summary>
        [XmlElement("FindItemResponseMessage", typeof(FindItemResponseMessageType))]
        [XmlElement("GetItemResponseMessage", typeof(ItemInfoResponseMessageType))]
        [XmlElement("ConvertIdResponseMessage", typeof(ConvertIdResponseMessageType))]
        public ResponseMessageType[] Items;
    }

    [XmlType(Namespace = EwsNamespace.Messages)]
    public class ResponseMessageType
    {
        public string MessageText;

        public ResponseCodeType ResponseCode;

        /// <summary>
        /// ResponseClass comes from an attribute, while ResponseCode and MessageText come from
        /// child elements.
        /// </summary>
        [XmlAttribute]
        public ResponseClassType ResponseClass;
    }

    [XmlType(Namespace = EwsNamespace.Types)]
    public enum ResponseClassType
    {
        Success,
        Warning,
        Error
    }

    /// <summary>
    /// A response code not listed here makes XmlSerializer throw while reading the reply, so the
    /// whole call fails rather than only that one message.
    /// </summary>
    [XmlType(Namespace = EwsNamespace.Types)]
    public enum ResponseCodeType
    {
        NoError,
        ErrorFolderNotFound,
        ErrorInvalidIdMalformed,
        ErrorInvalidRequest,
        ErrorItemNotFound,
        ErrorNonExistentMailbox
    }

    [XmlType(Namespace = EwsNamespace.Messages)]
    public class FindItemResponseMessageType : ResponseMessageType
    {
        /// <summary>
        /// The found items sit in RootFolder.Item as an ArrayOfRealItemsType.
        /// </summary>
        public FindItemParentType RootFolder;
    }

    [XmlType(Namespace = EwsNamespace.Messages)]
    public class ItemInfoResponseMessageType : ResponseMessageType
    {
        public ArrayOfRealItemsType Items;
    }

    [XmlType(Namespace = EwsNamespace.Messages)]
    public class ConvertIdResponseMessageType : ResponseMessageType
    {
        /// <summary>
        /// Deserialized as AlternateIdType, the only subclass mapped.
        /// </summary>
        public AlternateIdBaseType AlternateId;
    }

    [XmlType(Namespace = EwsNamespace.Types)]
    public class FindItemParentType
    {
        /// <summary>
        /// Items is the only element form mapped, so Item is read by casting it to
        /// ArrayOfRealItemsType.
        /// </summary>
        [XmlElement("Items", typeof(ArrayOfRealItemsType))]
        public object Item;
    }

    [XmlType(Namespace = EwsNamespace.Types)]
    public class ArrayOfRealItemsType
    {
        /// <summary>
        /// CalendarItem elements become CalendarItemType and plain Item elements become ItemType;
        /// other item elements are skipped as unknown.
        /// </summary>
        [XmlElement("CalendarItem", typeof(CalendarItemType))]
        [XmlElement("Item", typeof(ItemType))]
        public ItemType[] Items;
    }

    #endregion

    #region items

    [XmlInclude(typeof(ItemIdType))]
    [XmlType(Namespace = EwsNamespace.Types)]
    public abstract class BaseItemIdType
    {
    }

    [XmlType(Namespace = EwsNamespace.Types)]
    public class ItemIdType : BaseItemIdType
    {
        [XmlAttribute]
        public string Id;

        [XmlAttribute]
        public string ChangeKey;
    }

    [XmlInclude(typeof(CalendarItemType))]
    [XmlType(Namespace = EwsNamespace.Types)]
    public class ItemType
    {
        public ItemIdType ItemId;
        public string Subject;
        public SensitivityChoicesType Sensitivity;
        /// <summary>
        /// The Specified flags follow the XmlSerializer convention: a flag is set true when its
        /// element was read, and the value is only written when its flag is true. Without this
        /// flag, a missing Sensitivity would be indistinguishable from Normal.
        /// </summary>
        [XmlIgnore]
        public bool SensitivitySpecified;
        [XmlArrayItem("String", IsNullable = false)]
        public string[] Categories;
        public bool HasAttachments;
        [XmlIgnore]
        public bool HasAttachmentsSpecified;
        [XmlElement("ExtendedProperty")]
        public ExtendedPropertyType[] ExtendedProperty;
    }

    [XmlType(Namespace = EwsNamespace.Types)]
    public enum SensitivityChoicesType
    {
        Normal,
        Personal,
        Private,
        Confidential
    }

    [XmlType(Namespace = EwsNamespace.Types)]
    public class ExtendedPropertyType
    {
        public PathToExtendedFieldType ExtendedFieldURI;

        /// <summary>
        /// The text of the Value element is read into Item as a string.
        /// </summary>
        [XmlElement("Value", typeof(string))]
        public object Item;
    }

    [XmlType(Namespace = EwsNamespace.Types)]
    public class CalendarItemType : ItemType
    {
        /// <summary>
        /// As in ItemType, each flag shows whether its field was present; StartSpecified false
        /// leaves Start at DateTime.MinValue.
        /// </summary>
        public DateTime Start;
        [XmlIgnore]
        public bool StartSpecified;
        public DateTime End;
        [XmlIgnore]
        public bool EndSpecified;
        public bool IsAllDayEvent;
        [XmlIgnore]
        public bool IsAllDayEventSpecified;
        public LegacyFreeBusyType LegacyFreeBusyStatus;
        [XmlIgnore]
        public bool LegacyFreeBusyStatusSpecified;
        /// <summary>
        /// Location and Organizer have no flags, so an absent element leaves them null.
        /// </summary>
        public string Location;
        public bool IsMeeting;
        [XmlIgnore]
        public bool IsMeetingSpecified;
        public bool IsRecurring;
        [XmlIgnore]
        public bool IsRecurringSpecified;
        /// <summary>
        /// A member cannot share its class's name, so the field is CalendarItemType1 and XmlElement
        /// restores the element name.
        /// </summary>
        [XmlElement("CalendarItemType")]
        public CalendarItemTypeType CalendarItemType1;
        [XmlIgnore]
        public bool CalendarItemType1Specified;
        public SingleRecipientType Organizer;
    }

    [XmlType(Namespace = EwsNamespace.Types)]
    public enum LegacyFreeBusyType
    {
        Free,
        Tentative,
        Busy,
        OOF,
        NoData
    }

    [XmlType(Namespace = EwsNamespace.Types)]
    public enum CalendarItemTypeType
    {
        Single,
        Occurrence,
        Exception,
        RecurringMaster
    }

    [XmlType(Namespace = EwsNamespace.Types)]
    public class SingleRecipientType
    {
        /// <summary>
        /// The organizer's Mailbox element, holding Name and EmailAddress.
        /// </summary>
        [XmlElement("Mailbox")]
        public EmailAddressType Item;
    }

    #endregion
}
