//代替主程式的型別庫 TypeLibrary：圖表型別，KNMClass 只保存其清單
namespace TypeLibrary.TypeDefine
{
    public class retChart
    {
    }
}
