/*
 * Declares the numeric codes the ICQ client code works with: packet kinds, privacy modes, result
 * codes and item types of the server-side contact list, list actions, extra statuses and message
 * types. It also declares two delegate shapes for raising client events, one with any argument
 * object and one with a packet.
 */
namespace Agent.Plugins.Icq
{
  using System.Windows.Forms;

  #region SNAC Families

  /// <summary>
  /// Packet kinds raised by the client; SendMessage and RecvMessage share 0x0020, so converting
  /// that number back to this enum gives one value for both.
  /// </summary>
  public enum fenlerenPacketType : int
  {
    None			= 0x0000,
    OpenSession		= 0x0001,
    SessionError	= 0x0002,
    StartSession	= 0x0003,
    ChangeStatus	= 0x0005,
    ContactStatus	= 0x0006,
    NetworkError	= 0x0010,
    SendMessage		= 0x0020,
    RecvMessage		= 0x0020,
    RequestInfo		= 0x0030,
    ContactList		= 0x0040,
    AddContact		= 0x0041
  }

  #endregion

  #region SSI

  /// <summary>
  /// Possible privacy status.
  /// </summary>
  public enum icqPrivacyStatus
  {
    None							= 0,
    AllowAllSeeYou					= 1,
    DenyAllSeeYou					= 2,
    AllowPermitListSeeYou			= 3,
    DenyUsersInBlockList			= 4,
    AllowOnlyBuddyList				= 5
  }

  /// <summary>
  /// Result codes for a server-side list change; the numbering has gaps, and a cast from a code
  /// outside the named ones gives an unnamed enum value rather than failing.
  /// </summary>
  public enum icqSSIAckResult
  {
    Success = 0, 
    ItemNotFound = 2, 
    ItemExist = 3, 
    ErrorAdding = 10, 
    LimitExceed = 12, 
    Add_ICQ_To_AIM = 13, 
    AuthRequired = 14
  }

  /// <summary>
  /// Item kinds stored on the server-side contact list; None uses 0xFFFF, apart from every named
  /// kind, which all lie between 0x0000 and 0x0014.
  /// </summary>
  public enum icqSSIType
  {
    Buddy						= 0x0000,
    Group						= 0x0001,
    VisibleListPermit			= 0x0002,
    InvisibleListDeny			= 0x0003,
    PermitDenySettings			= 0x0004,
    PresenseInfo				= 0x0005,
    Unknown						= 0x0009,
    IgnoreListRecord			= 0x000E,
    LastUpdateDate				= 0x000F,
    NonICQContact				= 0x0010,
    ItemContainRosterImportTime	= 0x0013,
    Avatar                      = 0x0014,
    None						= 0xFFFF
  }

  public enum icqSSI_Actions
  {
    Remove  = 0x0000,
    Add     = 0x0001,
    Update  = 0x0002,
    AddGroup = 0x0003,
    AddItem  = 0x0004
  }

  #endregion

  /// <summary>
  /// Extra status icons numbered without gaps from None at zero to RuLove at 0x25, so each value in
  /// that range maps to exactly one name.
  /// </summary>
  public enum icqXStatus: int
  {
    None      = 0x0000,
    Angry     = 0x0001,
    Duck      = 0x0002,
    Tired     = 0x0003,
    Party     = 0x0004,
    Beer      = 0x0005,
    Thinking  = 0x0006,
    Eating    = 0x0007,
    TV        = 0x0008,
    Friends   = 0x0009,
    Coffee    = 0x000A,
    Music     = 0x000B,
    Business  = 0x000C,
    Camera    = 0x000D,
    Funny     = 0x000E,
    Phone     = 0x000F,
    Games     = 0x0010,
    College   = 0x0011,
    Shopping  = 0x0012,
    Sick      = 0x0013,
    Sleeping  = 0x0014,
    Surfing   = 0x0015,
    Internet  = 0x0016,
    Engineering=0x0017,
    Typing    = 0x0018,
    Barbecue  = 0x0019,
    PPC       = 0x001A,
    Mobile    = 0x001B,
    Man       = 0x001C,
    WC        = 0x001D,
    Smoking   = 0x001E,
    Sex       = 0x001F,
    Quest     = 0x0020,
    Geometry  = 0x0021,
    Love     = 0x0022,
    Reading  = 0x0023,
    Google   = 0x0024,
    RuLove   = 0x0025

  }


  /// <summary>
  /// Message type codes; the MTYPE_AUTO values from 0xE8 to 0xEC are consecutive and set apart from
  /// the ordinary types below 0x20.
  /// </summary>
  public enum icqMessageTypes : int
  {
    MTYPE_PLAIN		= 0x01,
    MTYPE_CHAT		= 0x02,
    MTYPE_FILEREQ	= 0x03,
    MTYPE_URL		= 0x04,
    MTYPE_AUTHREQ	= 0x06,
    MTYPE_AUTHDENY	= 0x07,
    MTYPE_AUTHOK	= 0x08,
    MTYPE_SERVER	= 0x09,
    MTYPE_ADDED		= 0x0C,
    MTYPE_WWP		= 0x0D,
    MTYPE_EEXPRESS	= 0x0E,
    MTYPE_CONTACTS	= 0x13,
    MTYPE_PLUGIN	= 0x1A,
    MTYPE_AUTOAWAY	= 0xE8,
    MTYPE_AUTOBUSY	= 0xE9,
    MTYPE_AUTONA	= 0xEA,
    MTYPE_AUTODND	= 0xEB,
    MTYPE_AUTOFFC	= 0xEC
  }


  #region Delegates


  public delegate void fenlerenICQEvent(object Sender, object args);
  public delegate void fenlerenICQEventPacket(object Sender, fenlerenPacket packet);

  #endregion
}
