/*
 * Carries an outcome as a flag, sonuc, plus message text, msj.
 */
namespace draleVio.Model
{
    public class IslemSonuc
    {
        public bool sonuc;
        public string msj;
    }
}
