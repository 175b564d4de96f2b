// 대체 구현: SeleniumExtras.WaitHelpers.ExpectedConditions (DotNetSeleniumExtras.WaitHelpers 패키지)
// 패키지를 받을 수 없어, 이 프로젝트가 호출하는 두 조건만 직접 작성해 앱에 함께 컴파일한다.
using System;
using OpenQA.Selenium;

namespace SeleniumExtras.WaitHelpers
{
    public static class ExpectedConditions
    {
        /// <summary>요소가 화면에 보이면 그 요소, 아니면(또는 찾을 수 없으면) null</summary>
        public static Func<IWebDriver, IWebElement?> ElementIsVisible(By locator) =>
            driver => Find(driver, locator, e => e.Displayed);

        /// <summary>요소가 보이고 활성화돼 있으면 그 요소, 아니면 null</summary>
        public static Func<IWebDriver, IWebElement?> ElementToBeClickable(By locator) =>
            driver => Find(driver, locator, e => e.Displayed && e.Enabled);

        private static IWebElement? Find(IWebDriver driver, By locator, Func<IWebElement, bool> ready)
        {
            try
            {
                var element = driver.FindElement(locator);
                return ready(element) ? element : null;
            }
            catch (NoSuchElementException) { return null; }
            catch (StaleElementReferenceException) { return null; }
        }
    }
}
