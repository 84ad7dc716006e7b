// Stops key events inside the element from reaching its children's handlers and the page.
export function disableKeyBoardEventsForElement(elementId) {
    const element = document.getElementById(elementId);
    if (!element) {
        return;
    }

    for (const type of ["keydown", "keypress", "keyup"]) {
        element.addEventListener(type, e => e.stopPropagation(), true);
    }
}
