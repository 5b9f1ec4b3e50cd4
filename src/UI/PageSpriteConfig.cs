/*
 * An asset that maps a readable's type, variant index and page curl to a sprite. Paginator uses it
 * to update its page image. An out-of-range variant index falls back to the first entry of that
 * type.
 */
using Elnevel.Entity;
using UnityEngine;

namespace Elnevel.UI
{
    [CreateAssetMenu(fileName = "Page Sprite Config", menuName = "Rendering/UI/Page Sprite Config")]
    public class PageSpriteConfig : ScriptableObject
    {
        [System.Serializable]
        public class BookSprites {
            public Sprite page;
            public Sprite pageCurledL;
            public Sprite pageCurledR;
            public Sprite pageCurledLR;
        }
        
        public Sprite[] notes;
        public BookSprites[] books;
        public Sprite[] maps;
        
        /// <summary>
        /// Returns false with a null sprite when the type's array is empty or the type is not
        /// Document, Book or Map. Example: with three notes, subtype 1 gives notes[1], while 5 or
        /// -1 gives notes[0].
        /// </summary>
        public bool TryGetSprite(ReadableTypes pageType, int pageSubType, PageCurlTypes curlType, out Sprite pageSprite) {
            switch (pageType) {
                case ReadableTypes.Document:
                    if (notes.Length == 0)
                        break;
                    
                    if (pageSubType >= 0 && pageSubType < notes.Length)
                        pageSprite = notes[pageSubType];
                    else
                        pageSprite = notes[0];
                    
                    return true;
                // Each book entry is one variant holding four curl images, and GetBookSprite picks
                // among them.
                case ReadableTypes.Book:
                    if (books.Length == 0)
                        break;
                
                    if (pageSubType >= 0 && pageSubType < books.Length)
                        pageSprite = GetBookSprite(books[pageSubType], curlType);
                    else
                        pageSprite = GetBookSprite(books[0], curlType);
                
                    return true;
                case ReadableTypes.Map:
                    if (maps.Length == 0)
                        break;
                    
                    if (pageSubType >= 0 && pageSubType < maps.Length)
                        pageSprite = maps[pageSubType];
                    else
                        pageSprite = maps[0];
                    
                    return true;
            }

            pageSprite = null;
            return false;
        }

        /// <summary>
        /// Any curl value not listed falls back to the flat page image.
        /// </summary>
        private Sprite GetBookSprite(BookSprites book, PageCurlTypes curlType) {
            return curlType switch {
                PageCurlTypes.None => book.page,
                PageCurlTypes.Left => book.pageCurledL,
                PageCurlTypes.Right => book.pageCurledR,
                PageCurlTypes.Both => book.pageCurledLR,
                _ => book.page
            };
        }
    }
}
