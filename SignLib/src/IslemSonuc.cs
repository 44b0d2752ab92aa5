namespace SignLib
{
    /// <summary>
    /// A new instance reads as failed, because sonuc defaults to false. msj stays null until it is
    /// set. Both fields are public, so any holder can change them.
    /// </summary>
    public class IslemSonuc
    {
        //Bu kod bloğu, IslemSonuc adında bir sınıf tanımlamaktadır. Bu sınıf, bir işlemin sonucunu temsil etmektedir.

        //sonuc adında bir boolean alan, işlemin başarılı olup olmadığını belirtir. true ise işlem başarılı, false ise işlem başarısız demektir.

        //msj adında bir string alan, işlem sonucu hakkında açıklayıcı bir mesaj içerir.Örneğin, bir hata oluşmuşsa hatanın ne olduğunu açıklayan mesajı buraya koyabiliriz.

        //Bu sınıf, genellikle bir işlemin sonucunu daha sonra kullanmak üzere depolamak için kullanılır.Örneğin, bir sertifikanın geçerliliğini doğrulama işlemi gerçekleştirdikten sonra, bu sınıfın bir örneğini oluşturarak, doğrulama işleminin sonucunu belirtebiliriz.Daha sonra bu sonucu farklı işlemlerde kullanabiliriz.
        public bool sonuc;
        public string msj;
    }
}
