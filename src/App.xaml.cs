namespace WelreLix
{
    public partial class App
    {
    }
}
