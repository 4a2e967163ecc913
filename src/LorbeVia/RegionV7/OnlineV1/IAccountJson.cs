namespace MeldeMex.LorbeVia.RegionV7.OnlineV1
{
    // The account's JSON seam, implemented over JsonUtility by UnityAccountJson.
    public interface IAccountJson
    {
        string Write(object value);
        T Read<T>(string json);
    }
}
