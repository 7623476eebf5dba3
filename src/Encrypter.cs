using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using Jalmevo.WELTERIX.Reglament.Crypto.Interface;
using Base64 = System.Convert;
using SignInfo = Jalmevo.WELTERIX.Reglament.Crypto.SignInfo;

namespace Jalmevo.WELTERIX.Reglament.Crypto
{
    /// <summary>
    /// Обертка над COM-объектом Encryptor, для взаимодействия с его методами
    /// В .NET возможно использование домена приложений для загрузки COM-объекта и полного освобождения после использования. 
    /// В других случаях рекомендуется после использования COM объекта вызвать метод Marshal.ReleaseComObject для освобождения объекта
    /// в случае его не управляемости. 
    /// По стандарту объект Encrypter должен быть освобожден принудительно.
    /// 
    /// Класс коррекно работает только в окружении .NET v4.0
    /// В случае перезапуска appDomain по причине выгрузки COM-объекта из памяти с помощью GC, перезагрузка производится не будет, 
    /// будет брошено исключение ObjectDisposedException. В таком случае, необходимо вручную пересоздать объект класса Encrypter.
    /// 
    /// 
    /// В других окружениях, где COM-объект не выгружается при вызове Dispose у обертки, необходимо вызывать Dispose вручную.
    /// Так, например, при работе в контексте под IIS, после выполнения методов обертки, необходимо разрывать соединение с COM-объектом.
    /// В ином случае возникнут проблемы с ограничением параллельных запросов к COM объекту, так как сервер, на котором работает IIS, 
    /// видит COM объект как один и держит открытым соединение долее, чем нужно по ограничениям работы самого COM-объекта.
    /// </summary>
    public sealed class Encrypter : IEncrypter
    {
        private TISystemsWELTERIXCryptoAXLib.IEncryptor _encryptor;
        private readonly string _storeName;
        private bool _disposed;
        private readonly bool _certCheckChainFlag = true;

        public Encrypter()
        {
        }

        public Encrypter(string storeName)
        {
            // The store name is stored before Encryptor is touched, because the lazy getter reads
            // _storeName when it creates the COM object.
            _storeName = storeName;
            if (!String.IsNullOrEmpty(storeName))
            {
                // Touching Encryptor here creates the COM object immediately. With a non-empty
                // store name, the object therefore exists from construction, not from the first
                // call.
                Encryptor.StoreName = storeName;
            }
        }

        public Encrypter(string storeName, bool certCheckChainFlag)
        {
            // This must be assigned before Encryptor is first accessed below. The lazy getter
            // copies _certCheckChainFlag into the COM object only at creation.
            _certCheckChainFlag = certCheckChainFlag;
            _storeName = storeName;
            if (!String.IsNullOrEmpty(storeName))
            {
                Encryptor.StoreName = storeName;
            }
        }
     
        /// <summary>
        /// The COM object is created lazily on first access and reused for the wrapper's lifetime.
        /// Dispose releases it and resets the field to null.
        /// </summary>
        private TISystemsWELTERIXCryptoAXLib.IEncryptor Encryptor
        {
            get
            {
                if (_encryptor == null)
                {
                    // The chain flag and store name are applied at creation. Methods that change
                    // CertCheckChainFlag later restore it to _certCheckChainFlag afterwards.
                    _encryptor = new TISystemsWELTERIXCryptoAXLib.Encryptor
                    {
                        CertCheckChainFlag = _certCheckChainFlag
                    };
                    // A null or empty store name leaves the COM object's own default store in
                    // place.
                    if (!String.IsNullOrEmpty(_storeName))
                    {
                        _encryptor.StoreName = _storeName;
                    }
                }
                return _encryptor;
            }
        }

        /// <summary>
        /// шифрование документа на все открытые ключи из списка. 
        /// Все открытые ключи должны быть зарегистрированы в СКЗИ.
        /// </summary>
        /// <param name="docBuffer">Имя файла или буфер для шифрования</param>
        /// <param name="certificates">Открытые ключи сертификатов, на которые нужно зашифровать файл.</param> 
        /// <param name="thumbprints">Отпечатки сертификатов, которыми нужно зашифровать файл </param>
        /// <returns></returns>
        public string EncryptDocument(string docBuffer,
                                      IEnumerable<X509Certificate2> certificates, 
                                      IEnumerable<string> thumbprints
                                     )
        {
            // Every public operation checks for disposal first, so a disposed wrapper fails before
            // any COM object is created.
            Invariant();
            TISystemsWELTERIXCryptoAXLib.PublicKeysArray publicKeys = null;
            try
            {
                // Chain checking is switched off only for the duration of this call. The finally
                // block restores the configured flag even if MrEncrypt throws, so later calls on
                // the same wrapper are unaffected.
                Encryptor.CertCheckChainFlag = false;
                publicKeys = GetPublicKeysArray(certificates, thumbprints);
                return Encryptor.MrEncrypt(docBuffer, publicKeys);
            }
            finally 
            {
                // Restoring here means the flag holds its configured value between calls. Removing
                // this would leave every later sign or check call on this instance running without
                // chain checks.
                Encryptor.CertCheckChainFlag = _certCheckChainFlag;
                // This is null when GetPublicKeysArray threw before returning. The array is a
                // separate COM object and is released here rather than left to the GC.
                if(publicKeys != null && Marshal.IsComObject(publicKeys))
                    Marshal.ReleaseComObject(publicKeys);
            }
        }

        /// <summary>
        /// шифрование документа на все открытые ключи из списка.
        /// Все открытые ключи должны быть зарегистрированы в СКЗИ. 
        /// </summary>
        /// <param name="docBuffer">Буфер для шифрования байтами.</param>
        /// <param name="certificates">Открытые ключи сертификатов, на которые нужно зашифровать файл.</param> 
        /// <param name="thumbprints">Отпечатки сертификатов, которыми нужно зашифровать файл </param>
        /// <returns></returns>
        public byte[] EncryptDocument(byte[] docBuffer, 
                                      IEnumerable<X509Certificate2> certificates, 
                                      IEnumerable<string> thumbprints
                                     )
        {
            // The byte overloads round-trip through base64 because the COM methods take strings. A
            // null buffer throws ArgumentNullException from Convert before the COM call. An empty
            // buffer becomes an empty string.
            return Base64.FromBase64String(
                                           EncryptDocument(Base64.ToBase64String(docBuffer), 
                                           certificates, 
                                           thumbprints)
                                          );
        }
        
        /// <summary>
        /// Не поддерживается
        /// </summary>
        /// <param name="source"></param>
        /// <param name="destination"></param>
        /// <param name="certificates"></param>
        /// <param name="thumbprints"></param>
        public void EncryptDocument(Stream source, Stream destination, IEnumerable<X509Certificate2> certificates, IEnumerable<string> thumbprints)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Расшифрование документа, для корректного расшифрования требуется, чтобы доверенный корреневой центр сертификата был загружен в
        /// хранилище,при указании имени зашифрованного файла работа по шифрованию будет вестись с указанным файлом, с буфером
        /// данные в буфере будут независимо от того, что было до шифрования утеряны
        /// </summary>
        /// <param name="base64Document"></param>
        /// <returns> </returns>
        public string DecryptDocument(string base64Document)
        {
            Invariant();
            return Encryptor.MrDecrypt(base64Document);
        }

        /// <summary>
        /// Расшифрование документа, для корректного расшифрования требуется, чтобы доверенный корреневой центр сертификата был загружен в
        /// хранилище,при указании имени зашифрованного файла работа по шифрованию будет вестись с указанным файлом, с буфером
        /// данные в буфере будут независимо от того, что было до шифрования утеряны
        /// </summary>
        /// <param name="documentBuffer"></param>
        /// <returns></returns>
        public byte[] DecryptDocument(byte[] documentBuffer)
        {
            // The COM result is base64. Decoding it back gives the plain bytes, and a malformed
            // result throws FormatException.
            return Base64.FromBase64String(DecryptDocument(Base64.ToBase64String(documentBuffer)));
        }
        
        /// <summary>
        /// расшифрование на пакете JaCarta, указанного пин-кода
        /// </summary>
        /// <param name="pin">пин пакета</param>
        /// <param name="base64Document">зашифрованные данные</param>
        /// <returns></returns>
        public string TokenDecryptDocument(string pin, string base64Document)
        {
            Invariant();
            return Encryptor.TokenDecrypt(pin, base64Document);
        }

        /// <summary>
        /// расшифрование на пакете JaCarta, указанного пин-кода
        /// </summary>
        /// <param name="pin">пин пакета</param>
        /// <param name="documentBuffer">зашифрованные данные</param>
        /// <returns></returns>
        public byte[] TokenDecryptDocument(string pin, byte[] documentBuffer)
        {
            return Base64.FromBase64String(TokenDecryptDocument(pin, Base64.ToBase64String(documentBuffer)));
        }

        /// <summary>
        /// Подпись документа хэшем(ГОСТ XMLDSig ГОСТ Р34.11-94) на сертификате, c проверкой списка отозваных сертификатов (CRL) и статуса по OCSP
        /// подпись вернется в буфер и в зашифрованный файл, размер получаемой подписи 64байта (thumbprint сертификата)
        /// </summary>
        /// <param name="pin">пин</param>
        /// <param name="base64Hash">хэш</param>
        /// <param name="certificate">сертификат</param>
        /// <returns>подпись</returns>
        public string TokenSignDocumentByHash(string pin, string base64Hash, X509Certificate2 certificate)
        {
            Invariant();
            // A null certificate throws NullReferenceException here, before the COM call. Only the
            // thumbprint is passed, so the certificate must be locatable by thumbprint on the COM
            // side.
            return Encryptor.TokenSignByHash(pin, base64Hash, certificate.Thumbprint);
        }

        /// <summary>
        /// Подпись документа с вложением(ГОСТ XMLDSig ГОСТ Р34.10-2001)
        /// на сертификате, c проверкой списка отозваных сертификатов (CRL) и статуса по OCSP
        /// </summary>
        /// <param name="base64Document">Имя документа</param>
        /// <param name="thumbprint">Отпечаток сертификата</param>
        /// <returns>Подпись документа</returns>
        public string SignDocumentAsAttached(string base64Document, string thumbprint)
        {
            Invariant();
            return Encryptor.MrSignAttach(base64Document, thumbprint);
        }

        /// <summary>
        /// запрос типа сертификата
        /// </summary>
        /// <param name="base64body">закодированный сертификат</param>
        /// <returns>тип сертификата</returns>
        public CertificateType GetCertificateType(string base64body)
        {
            Invariant();
            // A C# enum cast does not validate its value. A code from the COM side that
            // CertificateType does not define passes through as an unnamed value.
            return (CertificateType) Encryptor.GetCertificateType(base64body);
        }
        
        /// <summary>
        /// Подпись документа(ГОСТ XMLDSig ГОСТ Р34.10-2001)
        /// на сертификате, c проверкой списка отозваных сертификатов (CRL) и статуса по OCSP.
        /// без вложения
        /// </summary>
        /// <param name="base64Document">строка в base64 </param>
        /// <param name="certificate">сертификат для подписания</param>
        /// <returns>подпись</returns>
        /// <exception cref="COMException"></exception>
        public string SignDocumentAsDetached(string base64Document, X509Certificate2 certificate)
        {
            Invariant();
            return Encryptor.MrSign(base64Document, certificate.Thumbprint);
        }

        /// <summary>
        /// Подпись документа(ГОСТ XMLDSig ГОСТ Р34.10-2001)
        /// на сертификате, c проверкой списка отозваных сертификатов (CRL) и статуса по OCSP.
        /// без вложения
        /// </summary>
        /// <param name="documentBuffer">буфер с документом</param>
        /// <param name="certificate">сертификат</param>
        /// <returns>подпись</returns>
        /// <exception cref="COMException"></exception>
        public byte[] SignDocumentAsDetached(byte[] documentBuffer, X509Certificate2 certificate)
        {
            return Base64.FromBase64String(SignDocumentAsDetached(Base64.ToBase64String(documentBuffer), certificate));
        }

        /// <summary>
        /// Подпись в конверте, необходимо корректное описание блока передачи подписи, подписание происходит на действующих сертификатах
        /// с проверкой списка отозваных сертификатов (CRL) и статуса по OCSP. Подписывается блок(Body), указанный как _0
        /// </summary>
        /// <param name="base64Document">строка в base64 </param>
        /// <param name="xmlSigners">xml с описанием блока подписей</param>
        /// <returns>документ с подписанным блоком</returns>
        public string SignSoap(string base64Document, string xmlSigners)
        {
            Invariant();
            return Encryptor.SignSOAP(base64Document, xmlSigners);
        }

        /// <summary>
        /// 
        /// Шифрование в конверте, необходимо предварительно загрузить сертификаты для шифрования, сертификат отправителя при наличии 
        /// шифрованного блока и корректно заполненную структуру xml(см например)
        /// </summary>
        /// <param name="docBuffer">буфер с документом для зашифрования</param>
        /// <param name="certificates">открытые ключи</param>
        /// <param name="senderCertificates">открытые ключи отправителя</param>
        /// <returns>зашифрованный блок</returns>
        public byte[] EncryptSoap(byte[] docBuffer, IEnumerable<X509Certificate2> certificates, IEnumerable<X509Certificate2> senderCertificates)
        {
            Invariant();
            TISystemsWELTERIXCryptoAXLib.PublicKeysArray publicKeys = null;
            TISystemsWELTERIXCryptoAXLib.PublicKeysArray senderKeys = null;
            try
            {
                // As in EncryptDocument, chain checking is off only for this call and is restored
                // in finally.
                Encryptor.CertCheckChainFlag = false;
                // Both key arrays are built before the call. Null certificate lists produce empty
                // arrays, not null arguments.
                publicKeys = GetPublicKeysArray(certificates);
                senderKeys = GetPublicKeysArray(senderCertificates);
                return Base64.FromBase64String(Encryptor.EncryptSOAP(Base64.ToBase64String(docBuffer),
                                               publicKeys,
                                               senderKeys));
            }
            finally
            {
                Encryptor.CertCheckChainFlag = _certCheckChainFlag;
                // Both arrays are released as in EncryptDocument.
                if (publicKeys != null && Marshal.IsComObject(publicKeys))
                    Marshal.ReleaseComObject(publicKeys);
                if (senderKeys != null && Marshal.IsComObject(senderKeys))
                    Marshal.ReleaseComObject(senderKeys);
            }
        }

        /// <summary>
        /// Шифрование в конверте для ЭЛН версии 2.0, необходимо предварительно загрузить сертификаты для шифрования, сертификат отправителя при наличии
        /// шифрованного блока и корректно заполненную структуру xml(см например)
        /// </summary>
        /// <param name="docBuffer">буфер с документом для зашифрования</param>
        /// <param name="certificates">открытые ключи</param>
        /// <param name="senderCertificates">открытые ключи отправителя</param>
        /// <returns>зашифрованный блок</returns>
        public byte[] EncryptSoapEln20(byte[] docBuffer, IEnumerable<X509Certificate2> certificates,IEnumerable<X509Certificate2> senderCertificates)
        {
            Invariant();
            TISystemsWELTERIXCryptoAXLib.PublicKeysArray publicKeys = null;
            TISystemsWELTERIXCryptoAXLib.PublicKeysArray senderKeys = null;
            try
            {
                // Same flag handling and release as EncryptSoap. Only the COM entry point differs.
                Encryptor.CertCheckChainFlag = false;
                publicKeys = GetPublicKeysArray(certificates);
                senderKeys = GetPublicKeysArray(senderCertificates);
                return Base64.FromBase64String(Encryptor.EncryptSOAPEln20(Base64.ToBase64String(docBuffer),
                                                          publicKeys,
                                                          senderKeys));
            }
            finally
            {
                Encryptor.CertCheckChainFlag = _certCheckChainFlag;
                if (publicKeys != null && Marshal.IsComObject(publicKeys))
                    Marshal.ReleaseComObject(publicKeys);
                if (senderKeys != null && Marshal.IsComObject(senderKeys))
                    Marshal.ReleaseComObject(senderKeys);
            }
        }
        

        /// <summary>
        /// Подпись документа(ГОСТ XMLDSig ГОСТ Р34.10-2001)
        /// на сертификате, c проверкой списка отозваных сертификатов (CRL) и статуса по OCSP.
        /// без вложения
        /// </summary>
        /// <param name="base64Document">строка в base64 </param>
        /// <param name="thumbprint">отпечаток сертификата</param>
        /// <returns>подпись</returns>
        /// <exception cref="COMException"></exception>
        public string SignDocumentAsDetached(string base64Document, string thumbprint)
        {
            Invariant();
            return Encryptor.MrSign(base64Document, thumbprint);
        }
        /// <summary>
        /// Данная процедура проверяет подпись под файлом, используя индивидуальные сертификаты(thumbprints), которыми (возможно) подписан сам файл. 
        /// 
        /// Если при установке thumbprints== null, или при thumbprints.byte.count == 0 
        /// происходит проверка с использованием корневых сертификатов, проверка по списку отозванных сертификатов (CRL). 
        /// проверка статуса сертификатов по протоколу OCSP производится 
        /// вне зависимости от начальных установок.
        /// </summary>
        /// <param name="base64SignatureData">строка в формате base64</param>
        /// <param name="thumbprints">отпечатки сертификатов, для проверки. Может быть null</param>
        /// <param name="certificates"></param>
        /// <returns>результат проверки ЭП со структурой SignCheckResult.</returns>
        public ISignCheckResult CheckEnvelopingSign(string base64SignatureData, IEnumerable<string> thumbprints = null, IEnumerable<X509Certificate2> certificates=null)
        {
            Invariant();
            TISystemsWELTERIXCryptoAXLib.PublicKeysArray publicKeys = null;
            TISystemsWELTERIXCryptoAXLib.CheckSgnInfo checkSgnInfo = null;
            try
            {
                // Null thumbprints and null certificates still yield an empty, non-null array, so
                // the COM method always receives a key array.
                publicKeys = GetPublicKeysArray(certificates,thumbprints);
                checkSgnInfo =  Encryptor.MrCheckSignWithCert(String.Empty, base64SignatureData, publicKeys);
                // The result is copied into managed objects before the finally block releases
                // checkSgnInfo. The returned value therefore stays usable after the release.
                return CreateSignCheckResult(checkSgnInfo);
            }
            finally
            {
                // Each COM object is released only if it was obtained. A throw from
                // GetPublicKeysArray leaves both null.
                if (publicKeys != null && Marshal.IsComObject(publicKeys))
                {
                    Marshal.ReleaseComObject(publicKeys);
                }
                if(checkSgnInfo != null && Marshal.IsComObject(checkSgnInfo))
                {
                    Marshal.ReleaseComObject(checkSgnInfo);
                }
            }
        }

        /// <summary>
        /// /// Данная процедура проверяет подпись под файлом, используя индивидуальные сертификаты(thumbprints), которыми (возможно) подписан сам файл. 
        /// 
        /// Если при установке thumbprints== null, или при thumbprints.byte.count == 0 
        /// происходит проверка с использованием корневых сертификатов, проверка по списку отозванных сертификатов (CRL). 
        /// проверка статуса сертификатов по протоколу OCSP производится 
        /// вне зависимости от начальных установок.
        /// </summary>
        /// <param name="signature">буфер с подписью</param>
        /// <param name="thumbprints">значения отпечатков сертификатов, на которые могли быть подписанны файлы</param>
        /// <returns>результат проверки ЭП со структурой SignCheckResult.</returns>
        public ISignCheckResult CheckEnvelopingSign(byte[] signature, IEnumerable<string> thumbprints = null, IEnumerable<X509Certificate2> certificates = null)
        {
            return CheckEnvelopingSign(Base64.ToBase64String(signature), thumbprints, certificates);
        }

        /// <summary>
        /// метод распаковки файла
        /// нюанс: буфер должен содержать имя файла без расширения и директорию распаковки
        /// </summary>
        /// <param name="signatureWithDocument"></param>
        /// <returns></returns>
        public byte[] UnpackSignedFile(byte[] signatureWithDocument)
        {
            return Base64.FromBase64String(UnpackSignedFile(Base64.ToBase64String(signatureWithDocument)));
        }

        /// <summary>
        /// метод распаковки файла
        /// нюанс: буфер должен содержать имя файла без расширения и директорию распаковки
        /// </summary>
        /// <param name="base64SignatureWithDocument"></param>
        /// <returns></returns>
        public string UnpackSignedFile(string base64SignatureWithDocument)
        {
            Invariant();
            return Encryptor.MrUnpackSignedFile(base64SignatureWithDocument);
        }

        /// <summary>
        /// Данная процедура проверяет подпись под образом файла на действующих сертификатах
        /// с проверкой списка отозваных сертификатов (CRL) и статуса по OCSP  
        /// </summary>
        /// <param name="image">образ файла</param>
        /// <param name="signature">подпись</param>
        /// <returns>результат проверки ЭП</returns>
        public ISignCheckResult CheckDetachedSign(byte[] image, byte[] signature)
        {
            return CheckDetachedSign(Base64.ToBase64String(image), Base64.ToBase64String(signature));
        }
        

        /// <summary>
        /// Проверка электронной подписи хеша 
        /// он же выполняет вычисление хеша и последующую  проверку на сертификатах
        /// </summary>
        /// <param name="image">хеш</param>
        /// <param name="signature">электронная подпись документа</param>
        /// <returns>результат проверки ЭП</returns>
        public ISignCheckResult CheckDetachedSignHash(byte[] image, byte[] signature)
        {
            return CheckDetachedSignHash(Base64.ToBase64String(image), Base64.ToBase64String(signature));
        }
     
        /// <summary>
        /// получение информации о сертификате
        /// </summary>
        /// <param name="signature">подпись</param>
        /// <returns>лист с информацией о сертификатах</returns>
        public IEnumerable<ICryptoSignCertificate> GetCertsInfoFromSign(byte[] signature)
        {
            // This path does not call Invariant, so it only reaches the COM object through the
            // lazy getter.
            TISystemsWELTERIXCryptoAXLib.Certificates certificates = Encryptor.MrGetCertsInfoFromSign(Base64.ToBase64String(signature));
            try
            {
                // Both the string and the byte form of the signature are needed later. The caller
                // passes the one it has, and CreateCertsResult derives the other.
                return CreateCertsResult(certificates, null, signature);
            }
            finally
            {
                // The result is copied into managed objects, so the collection is released here.
                if (certificates != null && Marshal.IsComObject(certificates))
                    Marshal.ReleaseComObject(certificates);
            }
        }

        /// <summary>
        /// получение информации о сертификате
        /// </summary>
        /// <param name="signature">подпись</param>
        /// <returns>лист с информацией о сертификатах</returns>
        public IEnumerable<ICryptoSignCertificate> GetCertsInfoFromSign(string signature)
        {
            TISystemsWELTERIXCryptoAXLib.Certificates certificates = Encryptor.MrGetCertsInfoFromSign(signature);
            try
            {
                return CreateCertsResult(certificates, signature, null);
            }
            finally
            {
                if (certificates != null && Marshal.IsComObject(certificates))
                    Marshal.ReleaseComObject(certificates);
            }
        }

        /// <summary>
        /// Проверка подписи в конверте, используются действующие сертификаты, открытый ключ которых был добавлен в библиотеку 
        /// с проверкой списка отозваных сертификатов (CRL) и статуса по OCSP
        /// </summary>
        /// <param name="imageBase64">Документ в формате base64</param>
        /// <returns></returns>
        public ISignCheckResult CheckSignSOAP(string imageBase64)
        {
            Invariant();
            TISystemsWELTERIXCryptoAXLib.CheckSgnInfo checkSgnInfo = null;
            try
            {
                checkSgnInfo = Encryptor.VerifySignatureSOAP(imageBase64);
                // Converted before release, as in CheckEnvelopingSign.
                return CreateSignCheckResult(checkSgnInfo);
            }
            finally
            {
                if(checkSgnInfo != null && Marshal.IsComObject(checkSgnInfo))
                    Marshal.ReleaseComObject(checkSgnInfo);
            }
        }

        public ISignCheckResult CheckDetachedSign(string imageBase64, string signatureBase64)
        {
            Invariant();
            TISystemsWELTERIXCryptoAXLib.CheckSgnInfo checkSgnInfo = null;
            try
            {
                checkSgnInfo =  Encryptor.MrCheckSign(imageBase64, signatureBase64);
                return CreateSignCheckResult(checkSgnInfo);
            }
            finally
            {
                if (checkSgnInfo != null && Marshal.IsComObject(checkSgnInfo))
                    Marshal.ReleaseComObject(checkSgnInfo);
            }
        }

        public ISignCheckResult CheckDetachedSignHash(string imageBase64, string signatureBase64)
        {
            Invariant();
            TISystemsWELTERIXCryptoAXLib.CheckSgnInfo checkSgnInfo = null;
            try
            {
                checkSgnInfo = Encryptor.MrCheckSignByHash(imageBase64, signatureBase64);
                return CreateSignCheckResult(checkSgnInfo);
            }
            finally
            {
                if (checkSgnInfo != null && Marshal.IsComObject(checkSgnInfo))
                    Marshal.ReleaseComObject(checkSgnInfo);
            }
        }
        /// <summary>
        /// Данная процедура вычисляет хэш (ГОСТ Р34.11-94) для заданного файла или буфера
        /// </summary>
        /// <param name="imageBase64">образ файла или буфер, закодированный в base64</param>
        /// <returns>хэш сообщения</returns>
        public string CalculateHash(string imageBase64)
        {
            Invariant();
            return Encryptor.MrCalcHash(imageBase64);
        }

        /// <summary>
        /// Данная процедура вычисляет хэш (ГОСТ Р34.11-94) для заданного файла или буфера
        /// </summary>
        /// <param name="image">байтовый массив</param>
        /// <returns>хэш сообщения</returns>
        public byte[] CalculateHash(byte[] image)
        {
            return Base64.FromBase64String(CalculateHash(Base64.ToBase64String(image)));
        }

        /// <summary> 
        /// Данная процедура вычисляет хэш (ГОСТ Р34.11-94) для заданного файла или буфера
        /// </summary> 
        /// <param name="imageBase64">образ файла или буфер, закодированный в base64</param> 
        /// <param name="certBody">содержимое сертификата, закодированное в base64</param> 
        /// <returns>хэш сообщения</returns> 
        public string CalculateHashCert(string imageBase64, string certBody)
        {
            Invariant();
            return Encryptor.MrCalcHashCert(imageBase64, certBody);
        }

        /// <summary> 
        /// Данная процедура вычисляет хэш (ГОСТ Р34.11-94) для заданного файла или буфера
        /// </summary> 
        /// <param name="image">байтовый массив</param> 
        /// <param name="certBody">содержимое сертификата, закодированное в base64</param> 
        /// <returns>хэш сообщения</returns> 
        public byte[] CalculateHashCert(byte[] image, string certBody)
        {
            return Base64.FromBase64String(CalculateHashCert(Base64.ToBase64String(image), certBody));
        }
      
        /// <summary>
        /// Подпись хеша документа(ГОСТ XMLDSig ГОСТ Р34.10-2001)
        /// на сертификате, c проверкой списка отозваных сертификатов (CRL) и статуса по OCSP
        /// подпись вернется в буфер и в подписанный файл
        /// размер получаемой подписи 64байта
        /// </summary>
        /// <param name="base64Hash">хэш документа, закодированный в base64</param>
        /// <param name="certificate">Сертификат для подписи</param>
        /// <returns>подпись</returns>
        public string SignDocumentByHash(string base64Hash, X509Certificate2 certificate)
        {
            Invariant();
            return Encryptor.MrSignByHash(base64Hash, certificate.Thumbprint);
        }

        /// <summary>
        /// Подпись хеша документа(ГОСТ XMLDSig ГОСТ Р34.10-2001)
        /// на сертификате, c проверкой списка отозваных сертификатов (CRL) и статуса по OCSP
        /// подпись вернется в буфер и в подписанный файл
        /// размер получаемой подписи 64байта
        /// </summary>
        /// <param name="hashBuffer">Буфер с хешем</param>
        /// <param name="certificate">Сертификат для подписи хеша</param>
        /// <returns></returns>
        public byte[] SignDocumentByHash(byte[] hashBuffer, X509Certificate2 certificate)
        {
            return Base64.FromBase64String(SignDocumentByHash(Base64.ToBase64String(hashBuffer), certificate));
        }

        /// <summary>
        /// Не поддерживается
        /// </summary>
        /// <param name="signatureWithDocument"></param>
        /// <param name="thumbprints"></param>
        /// <param name="certificates"></param>
        /// <returns></returns>
        public ISignCheckResult CheckEnvelopingSign(Stream signatureWithDocument, IEnumerable<string> thumbprints = null, IEnumerable<X509Certificate2> certificates=null)
        {
            throw new NotSupportedException();
        }
        
        /// <summary>
        /// Не поддерживается
        /// </summary>
        /// <param name="document"></param>
        /// <param name="signature"></param>
        /// <returns></returns>
        public ISignCheckResult CheckDetachedSign(Stream document, Stream signature)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Не поддерживается
        /// </summary>
        /// <param name="signatureWithDocument"></param>
        /// <param name="document"></param>
        public void UnpackSignedFile(Stream signatureWithDocument, Stream document)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Не поддерживается
        /// </summary>
        /// <param name="image"></param>
        public byte[] CalculateHash(Stream image)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Thumbprints are added before certificates, and null or empty inputs give an empty array.
        /// The caller owns the returned COM object and is responsible for releasing it.
        /// </summary>
        private TISystemsWELTERIXCryptoAXLib.PublicKeysArray GetPublicKeysArray(IEnumerable<X509Certificate2> certificates, 
                                                                            IEnumerable<string> thumbprints = null
                                                                          )
        {
            var publicKeys = new TISystemsWELTERIXCryptoAXLib.PublicKeysArray();
            if (thumbprints != null)
            {
                foreach (var thumbprint in thumbprints)
                {
                    publicKeys.AddCertThumb(thumbprint);
                }
            }
            if (certificates != null)
            {
                foreach (var x509Certificate2 in certificates)
                {
                    // Certificates are passed by their DER body in base64, so they need not be
                    // present in any store.
                    publicKeys.AddCertInBase64(Convert.ToBase64String(x509Certificate2.RawData));
                }
            }
            return publicKeys;
        }

        /// <summary>
        /// Builds one managed SignInfo per signature reported by the COM object. With a count of
        /// zero, the result holds an empty list.
        /// </summary>
        private ISignCheckResult CreateSignCheckResult(TISystemsWELTERIXCryptoAXLib.CheckSgnInfo checkSgnInfo)
        {
            var list = new List<ISignInfo>();
            for (var i = 0; i < checkSgnInfo.SgnsCount; i++)
            {
                var item = checkSgnInfo.GetSgnInfo(i);
                DateTime? signDate;
                // An unparsable or missing date leaves SignDate null rather than failing the whole
                // check. The parse result is deliberately not used as a gate.
                Utils.TryParse(item.SgnDT, out signDate);
                list.Add(new SignInfo()
                {
                    CertificateThumbprint = item.SgnCertThumb,
                    CN = item.SgnCN,
                    ErrorMessage = item.ErrMsg,
                    IsCertificateValid = item.CertValid,
                    SignDate = signDate,
                    IsSignValid = item.SgnValid,
                    PublicKeyBodyInBase64 = item.PublicKeyBodyInBase64
                });
            }
            return new SignCheckResult(list);
        }

        private IEnumerable<ICryptoSignCertificate> CreateCertsResult(TISystemsWELTERIXCryptoAXLib.ICertificates certificates, string signatureString, byte[] signature)
        {
            //если переданный параметр был типа string, то дополнительно преобразовываем его в буфер
            // для дальнейшей проверки (чтобы избежать рекурсии кода)
            if (signature == null)
            {
                // If the signature arrived as a string, it is decoded to bytes for the second
                // lookup below. Invalid base64 throws FormatException here, after the COM call has
                // already succeeded.
                signature = Convert.FromBase64String(signatureString);
            }
         
            var result = new List<ICryptoSignCertificate>();
            for (int i = 0; i < certificates.Count; i++)
            {
                var certificate = certificates.Get(i);
                result.Add(new CryptoSignCertificate()
                {
                    Cn = certificate.Cn,
                    SerialNumber = certificate.SerialNumber,
                    NotBefore = certificate.NotBefore,
                    NotAfter = certificate.NotAfter,
                    Issuer = certificate.Issuer,
                    Thumb = certificate.Thumb,
                    RootCn = certificate.RootCN,
                    O = certificate.O,
                    Inn = certificate.Inn,
                    RnsFss = certificate.RNS_FSS,
                    Eku = certificate.EKU,
                    SurName = certificate.SurName,
                    GivenName = certificate.GivenName,
                    Country = certificate.Country,
                    State = certificate.State,
                    Locality = certificate.Locality,
                    Street = certificate.Street,
                    Ou = certificate.OU,
                    Title = certificate.Title,
                    Ogrn = certificate.OGRN,
                    Snils = certificate.SNILS,
                    IsFl63Cert = certificate.IsFL63Cert,
                    PublicKeyBodyInBase64 = certificate.PublicKeyBodyInBase64
                });
            }

            // запрашиваем данные через NetEncrypter для получения даты подписи по каждому сертификату
            var netEncrypter = new NetEncrypter();
            // The sign date is not taken from the COM certificates. It is filled from this second
            // source, matched to each certificate by Equals.
            var certInfoCryptoPro = netEncrypter.GetCertsInfoFromSign(signature);
            // The cast is valid because only CryptoSignCertificate instances are added to result
            // above.
            foreach (CryptoSignCertificate cert in result)
            {
                // Matching relies on CryptoSignCertificate's equality. With duplicates, the first
                // match wins.
                var fromCryptoPro = certInfoCryptoPro.FirstOrDefault(a => Equals(a, cert));
                // A certificate with no match keeps SignDate at its default.
                if(fromCryptoPro != null)
                    cert.SignDate = fromCryptoPro.SignDate;
            }

            return result;
        }
        

        /// <summary>
        /// Guards each public entry point. The object name passed to the exception is null.
        /// </summary>
        private void Invariant()
        {
            if (_disposed)
            {
                throw new ObjectDisposedException(null);
            }
        }

        /// <summary>
        /// Only an explicit Dispose marks the instance disposed. Both paths release the COM object.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    _disposed = true;
                }
                // Nulling the field makes repeated calls harmless and lets the lazy getter tell a
                // released object from a live one.
                if (_encryptor != null)
                {
                    if (Marshal.IsComObject(_encryptor))
                        Marshal.ReleaseComObject(_encryptor);
                    _encryptor = null;
                }
            }
        }

        public void Dispose()
        {
            Dispose(true);
            // The COM object has already been released, so the finalizer is not needed again.
            GC.SuppressFinalize(this);
        }

        ~Encrypter()
        {
            Dispose(false);
        }
    }
}
