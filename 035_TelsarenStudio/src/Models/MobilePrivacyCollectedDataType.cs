/*
 * Lists thirty-five kinds of collected user data for a mobile privacy declaration, numbered 0 to
 * 34. The explicit numbers follow the alphabetical order of the names, so adding a member in its
 * alphabetical place means renumbering the members after it, which changes their integer values.
 */
namespace Telsaren.Studio.Models;

public enum MobilePrivacyCollectedDataType
{
    AdvertisingData = 0,
    AudioData = 1,
    BrowsingHistory = 2,
    CoarseLocation = 3,
    Contacts = 4,
    CrashData = 5,
    CreditInfo = 6,
    CustomerSupport = 7,
    DeviceID = 8,
    EmailAddress = 9,
    EmailsOrTextMessages = 10,
    EnvironmentScanning = 11,
    Fitness = 12,
    GameplayContent = 13,
    Hands = 14,
    Head = 15,
    Health = 16,
    Name = 17,
    OtherDataTypes = 18,
    OtherDiagnosticData = 19,
    OtherFinancialInfo = 20,
    OtherUsageData = 21,
    OtherUserContactInfo = 22,
    OtherUserContent = 23,
    PaymentInfo = 24,
    PerformanceData = 25,
    PhoneNumber = 26,
    PhotosOrVideos = 27,
    PhysicalAddress = 28,
    PreciseLocation = 29,
    ProductInteraction = 30,
    PurchaseHistory = 31,
    SearchHistory = 32,
    SensitiveInfo = 33,
    UserID = 34,
}
