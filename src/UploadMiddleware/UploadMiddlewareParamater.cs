namespace MelvoZa.Transport.UploadMiddleware
{

    /// <summary>
    /// 主要包含对于Http协议下的请求参数描述，其名称取自HTML5 Formdata中的相关参数
    /// 在本对象中，如果被断言为string类型则会将Request.Form对应属性保存，否则Request.File保存对象
    /// </summary>
    internal class UploadMiddlewareParamater
    {
        /// <summary>
        /// 获取或设置Form表单或是FormData中文件大小属性，该参数非文本类型
        /// </summary>
        internal long Length { get; set; }

        /// <summary>
        /// 获取或设置Form表单或是FormData中块数量属性
        /// </summary>
        internal int Chunks { get; set; }


        /// <summary>
        /// 获取或设置Form表单或是FormData中块索引序号属性，从0开始
        /// </summary>
        internal int Chunk { get; set; }


        /// <summary>
        /// ChunkSize and BlockSize are held separately, and both are long so that sizes above 2 GiB
        /// fit.
        /// </summary>
        internal long ChunkSize { get; set; }

        internal long BlockSize { get; set; }

        /// <summary>
        /// 获取或设置Form表单或是FormData中自定义属性，该参数非文本类型
        /// </summary>
        internal string RegionHashKey { get; set; }

        /// <summary>
        /// 获取或设置Form表单或是FormData中自定义属性hash，该参数非文本类型
        /// </summary>
        internal string Hash { get; set; }

        /// <summary>
        /// 获取或设置Form表单或是FormData中自定义属性hash，该参数非文本类型
        /// </summary>
        internal string RegionHash { get; set; }

        /// <summary>
        /// 获取或设置web传递过来文件MD5值，用户文件秒传
        /// </summary>
        internal string FileMd5 { get; set; }


        /// <summary>
        /// 获取或设置Form表单或是FormData中文件名属性
        /// </summary>
        internal string FileName { get; set; }


        /// <summary>
        /// 是否进行错误撤销
        /// </summary>
        internal bool UndoOfError { get; set; }
    }
}
