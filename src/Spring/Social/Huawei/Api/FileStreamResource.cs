/*
 * Wraps an open FileStream as a Spring stream resource and reports the file's path as the resource
 * URI.
 */
using System;
using System.IO;
using Spring.IO;

namespace Spring.Social.Huawei.Api
{
    public class FileStreamResource : StreamResource
    {
        private string m_filename = null;
        public FileStreamResource(FileStream stream) :base(stream)
        {
            m_filename = stream.Name;
        }
        public override Uri Uri
        {
            get
            {
                // Builds the URI from the name given when the stream was opened. A relative name
                // makes the Uri constructor throw UriFormatException.
                return new Uri(m_filename);
            }
        }
    }
}
